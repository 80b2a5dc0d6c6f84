/*
 * Discovers Revit Server installations on this machine by scanning IIS virtual directories whose
 * names begin with a Revit Server service name and end in a four-digit version. It then builds one
 * RevitServerInstallInfo per version from the install folder, its DataStorageService.config files,
 * environment variables and machine details. Stop and Start repeat that discovery to drive the
 * per-version IIS app pools named RevitServerAppPool plus the version, running on a background
 * task and reporting each step through IProgress. GetIISStatus maps the default web site state to
 * an integer. The helpers log failures instead of throwing and return default values.
 */
using HWCommonTool.CommonUtil;
using HWRevitServerInstall.Core.bean;
using HWRevitServerInstall.Core.util;
using log4net;
using log4net.Config;
using log4net.Repository;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace HWRevitServerInstall
{
    public class HWRevitServer
    {
        /// <summary>
        /// Shared by every static member; the field initializer creates it before the static
        /// constructor body calls HWLog4Net.Init.
        /// </summary>
        static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); //记录器

        /// <summary>
        /// 静态构造方法
        /// </summary>
        static HWRevitServer()
        {
            //log4net初始化
            HWLog4Net.Init();
            logger.Info("当前系统为【" + HWOSUtil.GetOSFullName() + "】");
        }

        /// <summary>
        /// 异步调用 获取安装的revit server的版本信息
        /// </summary>
        /// <param name="hardwareCodeRequired"></param>
        /// <returns></returns>
        public static async Task<Dictionary<int, RevitServerInstallInfo>> GetInstallInfosAsync(bool hardwareCodeRequired = false)
        {
            // Runs the synchronous scan on a thread-pool thread so a UI caller is not blocked by
            // the IIS, file and hardware queries.
            return await Task.Run(() =>
            {
                return GetInstallInfos(hardwareCodeRequired);
            });
        }

        /// <summary>
        ///阻止Windows休眠。主要用于配置了Windows自动定时休眠功能后，在程序运行时能阻止休眠。
        /// </summary>
        /// <param name="includeDisplay"></param>
        public static void PreventWindowsSystemSleep(bool includeDisplay = false)
        {
            // Failures are logged here and not rethrown to the caller.
            try
            {
                SystemSleepManagementUtil.PreventSleep(includeDisplay);
            }
            catch (Exception e)
            {
                logger.Error("阻止休眠发生异常：", e);
            }
        }
        /// <summary>
        /// 返回当前机器安装的revit server的版本信息
        /// </summary>
        /// <param name="hardwareCodeRequired">是否需要获取硬件码，默认为不获取</param>
        /// <returns>版本信息列表，当没有安装revit server的时候返回空列表</returns>
        public static Dictionary<int, RevitServerInstallInfo> GetInstallInfos(bool hardwareCodeRequired = false)
        {
            // Keyed by the four-digit version; returned empty when IIS reports no virtual
            // directories.
            var versionInfos = new Dictionary<int, RevitServerInstallInfo>();

            // Read once, and the same binding object is attached to every version's entry.
            HWRevitServerBinding binding = HWIISUtil.GetRevitServerBindings();
            logger.Info("获取当前机器上安装了的revit server的版本号信息......");
            Dictionary<string, string> iisWebVirtualDir = HWIISUtil.GetIISWebVirtualDirs();
            if (iisWebVirtualDir == null || iisWebVirtualDir.Count == 0)
            {
                return versionInfos;
            }
            foreach (string key in iisWebVirtualDir.Keys)
            {

                // Only service directories are considered, and the version comes from the name's
                // tail, so AdminService2019 yields 2019.
                if (key.StartsWith("AdminService") || key.StartsWith("LocalService") || key.StartsWith("ModelService") ||
                    key.StartsWith("RevitServerAdmin") || key.StartsWith("RevitServerAdminRESTService"))
                {
                    try
                    {
                        int keyLength = key.Length;
                        // The last four characters must be digits; otherwise Convert throws, and
                        // the catch below logs it and skips this key. A name shorter than four
                        // characters makes Substring throw in the same way.
                        int version = Convert.ToInt32(key.Substring(keyLength - 4));

                        // Several service directories share one version, so the first key seen for
                        // a version fills the entry and later keys for it are skipped.
                        if (versionInfos.Keys.Contains(version))
                        {
                            continue;
                        }

                        // Null when no variable named RSROLE plus the version, such as RSROLE2019,
                        // is set.
                        string roles = Environment.GetEnvironmentVariable("RSROLE" + version);
                        RevitServerInstallInfo installInfo = new RevitServerInstallInfo();
                        installInfo.version = version;
                        installInfo.roles = roles;

                        //C:\Program Files\Revit Server 2019\AdminService2019
                        string virtualDirPath = iisWebVirtualDir[key];
                        // Cuts the physical path back to its Revit Server folder. For C:\Program
                        // Files\Revit Server 2019\AdminService2019 the prefix is C:\Program
                        // Files\, and the combined result is C:\Program Files\Revit Server 2019.
                        // If that folder name is absent, IndexOf returns -1, Substring throws, and
                        // this version is skipped.
                        int index = virtualDirPath.IndexOf("Revit Server " + version);
                        string installPath = virtualDirPath.Substring(0, index);
                        installPath = Path.Combine(installPath, "Revit Server " + version);
                        installInfo.installPath = installPath;

                        //模型存储路径
                        string modelPath = ReadModelStoragePath(Path.Combine(new string[] { installPath, "Services", "ModelService", "Config", "DataStorageService.config" }));
                        installInfo.modelPath = modelPath;

                        // The cache path comes from the AutoSyncService config, while the model
                        // path comes from the ModelService config; either one is an empty string
                        // when its file cannot be read.
                        string cachePath = ReadModelStoragePath(Path.Combine(new string[] { installPath, "Services", "AutoSyncService", "Config", "DataStorageService.config" }));
                        installInfo.cachePath = cachePath;

                        //安装机器的基本信息：ip、系统版本、机器名等
                        HWComputerBasicInfo hwComputerBasicInfo = new HWComputerBasicInfo();
                        hwComputerBasicInfo.computerName = Dns.GetHostName();
                        hwComputerBasicInfo.osFullName = HWOSUtil.GetOSFullName();
                        // Hardware code collection is opt-in. Without it, the field holds a note
                        // saying the code is only returned when hardwareCodeRequired is true.
                        if (hardwareCodeRequired)
                        {
                            hwComputerBasicInfo.hardwareCode = HWHardwareCodeUtil.getHardwareCode();
                        }
                        else
                        {
                            hwComputerBasicInfo.hardwareCode = "hardwareCodeRequired=true,才返回硬件码";
                        }
                        hwComputerBasicInfo.ip = HWEnvironmentUtil.GetLocalIP();
                        installInfo.revitServerComputerInfo = hwComputerBasicInfo;

                        //获取控制模块的版本号
                        string controlModuleVersion = HWRevitServerControlModuleUtil.GetVersion(installPath);
                        installInfo.controlModuleVersion = controlModuleVersion;

                        //判断是否是原生的revit server
                        installInfo.native = IsNativeRevitServer(installPath);

                        installInfo.revitServerBinding = binding;
                        // Reached only when every step above succeeded, so a failure anywhere
                        // leaves this version out of the result.
                        versionInfos.Add(version, installInfo);
                    }
                    catch (Exception e)
                    {
                        // A failure for one key is logged and the loop moves on to the next key.
                        logger.Error(e);
                    }

                }
            }


            return versionInfos;
        }

        /// <summary>
        /// 停止当前机器安装的所有的revit server版本对应的app pool。
        /// 为什么要停止当前机器安装的所有的revit server版本对应的app pool,因为IIS那里的虚拟目录与版本号的映射是暴力拿到了。
        /// </summary>
        /// <param name="stopProgress"></param>
        public static void Stop(IProgress<string> stopProgress)
        {
            //异步任务方式停止
            string msg = "";
            // The task is not awaited, so Stop returns at once, and its progress is seen only
            // through the reported messages.
            Task.Run(() =>
            {
                
                msg = "---停止服务器：开始";
                HWProgressUtil.Report(stopProgress, msg);
                logger.Info(msg);

                // Installed versions are rediscovered on every call. When none are found, the task
                // ends without reporting the end message.
                Dictionary<int, RevitServerInstallInfo> infos = GetInstallInfos();
                if (infos == null || infos.Count == 0)
                {
                    logger.Info("当前机器没有安装revit server。");
                    return;
                }

                //关闭IIS里的默认站点
                HWIISUtil.StopDefaultWebSite();

                foreach (int version in infos.Keys)
                {
                   
                    // Pool names are derived from the version, such as RevitServerAppPool2019.
                    HWIISUtil.ManageAppPoolRun("RevitServerAppPool" + version, "Stop", stopProgress);
                }

                msg = "---停止服务器：结束";
                HWProgressUtil.Report(stopProgress, msg);
                logger.Info(msg);

            });
        }

        /// <summary>
        /// 开启当前机器安装的所有的revit server版本对应的app pool。
        /// 为什么要开启当前机器安装的所有的revit server版本对应的app pool,因为IIS那里的虚拟目录与版本号的映射是暴力拿到了。
        /// </summary>
        /// <param name="startProgress"></param>
        public static void Start(IProgress<string> startProgress)
        {
            string msg = "";
            //异步任务方式开启
            Task.Run(() =>
            {
                msg = "---启动服务器：开始";
                HWProgressUtil.Report(startProgress, msg);
                logger.Info(msg);

                // As in Stop, finding no installation ends the task before the default site is
                // touched.
                Dictionary<int, RevitServerInstallInfo> infos = GetInstallInfos();
                if (infos == null || infos.Count == 0)
                {
                    logger.Info("当前机器没有安装revit server。");
                    return;
                }

                //关闭IIS里的默认站点
                HWIISUtil.StopDefaultWebSite();

                //升级
                if (CheckUpdate())
                {
                    InstallUpdate();
                }

                //启动IIS里的默认站点
                HWIISUtil.StartDefaultWebSite();

                // Each pool is restarted: one that is not already Stopped is stopped first and
                // then started, so every pool gets a fresh start whether or not it was running.
                foreach (int version in infos.Keys)
                {
                    string appPoolName = "RevitServerAppPool" + version;
                    if (!HWIISUtil.GetAppPoolState(appPoolName, startProgress).Equals("Stopped"))
                    {
                        HWIISUtil.ManageAppPoolRun(appPoolName, "Stop", startProgress);
                    }
                    
                    HWIISUtil.ManageAppPoolRun(appPoolName, "Start", startProgress);
                }

                msg = "---启动服务器：结束";
                HWProgressUtil.Report(startProgress, msg);
                logger.Info(msg);

            });
        }

        /// <summary>
        /// 检查是否需要升级
        /// </summary>
        /// <returns></returns>
        public static bool CheckUpdate()
        {
            return false;
        }

        /// <summary>
        /// 获取IIS默认站点的状态
        /// </summary>
        /// <returns>0 出现异常或停止、1 启动、-1 其他状态</returns>
        public static int GetIISStatus()
        {
            int status = 0;
            try
            {
                ObjectState state = HWIISUtil.GetDefaultWebSiteStatus();
                if (state == ObjectState.Started)
                {
                    status = 1;
                }
                else if (state == ObjectState.Stopped)
                {
                    status = 0;
                }
                else
                {
                    // Any other state, such as Starting, Stopping or Unknown, maps to -1.
                    status = -1;
                }
            }
            catch (Exception e)
            {
                // An exception is reported the same way as Stopped, so callers cannot tell the two
                // apart.
                status = 0;
                logger.Error("获取状态发生异常：",e);
            }
            return status;
        }


        /// <summary>
        /// 安装升级，补文件或者更新文件
        /// </summary>
        private static void InstallUpdate()
        {
        }


        /// <summary>
        /// 从DataStorageService.config文件中读取模型路径
        /// </summary>
        /// <param name="dataStorageServiceConfigFileFullPath"></param>
        /// <returns></returns>
        private static string ReadModelStoragePath(string dataStorageServiceConfigFileFullPath)
        {
            string defaultStoragePath = "";
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the config file are not
            // fetched.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(dataStorageServiceConfigFileFullPath);
                // Selects the root element by name. If the root has another name, the indexer
                // yields null, the attribute access throws, and the catch turns that into an empty
                // result.
                XmlNode node = xmlDoc.SelectNodes("DataStorageServiceConfiguration")[0];
                // A missing DefaultStoragePath attribute also throws here and ends as an empty
                // string.
                defaultStoragePath = node.Attributes["DefaultStoragePath"].Value;
            }
            catch (Exception e)
            {

                logger.Error("发生异常：", e);
            }

            return defaultStoragePath;
        }

        /// <summary>
        /// 判断是不是原生的revit server
        /// </summary>
        /// <param name="installPath"></param>
        /// <returns></returns>
        private static bool IsNativeRevitServer(string installPath)
        {
            // Starts as true, so a failed file check reports the installation as native.
            bool native = true;
            try
            {
                //如果installPath下存在一个CMInfo.ini文件，则不是原生的，反之则是
                if (File.Exists(Path.Combine(installPath, "CMInfo.ini")))
                {
                    native = false;
                    logger.Info("***不是原生的revit server，是云石模型服务器。");
                }
                else
                {
                    native = true;
                    logger.Info("***是原生的revit server，不是云石的模型服务器。");
                }
            }
            catch (Exception e)
            {
                logger.Error("判断是否是原生revit server发生异常：",e);
            }
            return native;
        }
    }
}

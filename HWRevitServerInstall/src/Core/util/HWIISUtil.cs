using HWRevitServerInstall.Core.bean;
using log4net;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
namespace HWRevitServerInstall.Core.util
{
    class HWIISUtil
    {
        /// <summary>
        /// Set once by the static constructor and shared by every method.
        /// </summary>
        private static ILog logger;

        /// <summary>
        /// Runs once, before the first use of any member: it fetches the logger, calls
        /// HWLog4Net.Init, which returns at once when logging is already set up, and logs the OS
        /// name.
        /// </summary>
        static HWIISUtil()
        {
            logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            HWLog4Net.Init();
            logger.Info("当前系统为【" + HWOSUtil.GetOSFullName() + "】");
        }

        /// <summary>
        /// Walks each site under w3svc, logs its name, root path and bindings, and collects the
        /// virtual directories under the site's ROOT into a dictionary of name to physical path. If
        /// an exception occurs part way through, the entries gathered so far are still returned.
        /// </summary>
        public static Dictionary<string, string> GetIISWebVirtualDirs()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try
            {
                DirectoryEntry rootEntry = new DirectoryEntry("IIS://localhost/w3svc");
                int siteID = 1;
                logger.Info("------------------------获取IIS下的web站点信息：开始------------------------");
                foreach (DirectoryEntry eachSite in rootEntry.Children)
                {
                    // Only children whose schema class is IIsWebServer, compared ignoring case,
                    // are treated as sites.
                    if (eachSite.SchemaClassName.Equals("IIsWebServer", StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info("Name:" + eachSite.Name);
                        logger.Info("Path:" + GetROOTWebsitePhysicalPath(eachSite));
                        logger.Info("ServerBindings:" + eachSite.Properties["ServerBindings"].Value);
                        logger.Info("");
                        // Virtual directories sit under the site's ROOT child, so their entry is
                        // opened from the site path plus "/ROOT".
                        DirectoryEntry virtualDirEntry = new DirectoryEntry(eachSite.Path + "/ROOT");
                        foreach (DirectoryEntry eachVirtualDir in virtualDirEntry.Children)
                        {
                            if (eachVirtualDir.SchemaClassName.Equals("IIsWebVirtualDir", StringComparison.OrdinalIgnoreCase))
                            {
                                String eachVirtualDirName = eachVirtualDir.Name;
                                String eachVirtualDirPath = (String)eachVirtualDir.Properties["Path"].Value;
                                // The same directory name can appear under several sites; the
                                // first path found is kept and later ones are only logged.
                                if (!ret.ContainsKey(eachVirtualDirName))
                                {
                                    ret.Add(eachVirtualDirName, eachVirtualDirPath);
                                }
                                logger.Info("SchemaClassName:" + eachVirtualDir.SchemaClassName);
                                logger.Info("Name:" + eachVirtualDirName);
                                logger.Info("Path:" + eachVirtualDirPath);
                                logger.Info("");
                            }
                        }
                        int itemSiteID;
                        // A site whose name is not a number makes Convert.ToInt32 throw, which
                        // ends the whole scan and returns the dictionary as collected so far.
                        itemSiteID = Convert.ToInt32(eachSite.Name);
                        if (itemSiteID >= siteID)
                        {
                            siteID = itemSiteID + 1;
                        }
                    }
                }
                logger.Info("------------------------获取IIS下的web站点信息：结束------------------------");
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
            }
            return ret;
        }

        /// <summary>
        /// Acts only when iisadmin is Running; in any other state, including pending ones, it does
        /// nothing and reports nothing.
        /// </summary>
        public static void StopIIS(IProgress<string> progress)
        {
            String progressInfo = "";
            try
            {
                using (ServiceController iisService = new ServiceController("iisadmin"))
                {
                    if (iisService.Status == ServiceControllerStatus.Running)
                    {
                        progressInfo = "准备停止IIS...";
                        HWProgressUtil.Report(progress, progressInfo);
                        logger.Info(progressInfo);
                        // Stop only sends the request and does not wait for it to finish, so the
                        // status logged just after need not be Stopped yet.
                        iisService.Stop();
                        progressInfo = "停止IIS命令已经执行...";
                        logger.Info(progressInfo);
                        HWProgressUtil.Report(progress, progressInfo);

                        logger.Info("IIS的状态：" + iisService.Status.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("停止IIS发生异常：", e);
                HWProgressUtil.Report(progress, "停止IIS发生异常：" + e.Message);
            }
        }

        /// <summary>
        /// Starts iisadmin only when it is Stopped; every other state, including pending or paused,
        /// takes the else branch and reports the already running message.
        /// </summary>
        public static void StartIIS(IProgress<string> progress)
        {
            String progressInfo = "";
            try
            {
                using (ServiceController iisService = new ServiceController("iisadmin"))
                {
                    if (iisService.Status == ServiceControllerStatus.Stopped)
                    {
                        progressInfo = "准备启动IIS...";
                        logger.Info(progressInfo);
                        HWProgressUtil.Report(progress, progressInfo);

                        iisService.Start();

                        progressInfo = "启动IIS命令已经执行...";
                        logger.Info(progressInfo);
                        HWProgressUtil.Report(progress, progressInfo);
                    }
                    else
                    {
                        progressInfo = "IIS运行中，无需重复启动。";
                        logger.Info(progressInfo);
                        HWProgressUtil.Report(progress, progressInfo);
                    }
                    // Start does not wait either, so the status reported here may still be a
                    // pending state rather than Running.
                    progressInfo = "IIS的状态：" + iisService.Status.ToString();
                    logger.Info(progressInfo);
                    HWProgressUtil.Report(progress, progressInfo);
                }
            }
            catch (Exception e)
            {
                logger.Error("启动IIS发生异常：", e);
                HWProgressUtil.Report(progress, "启动IIS发生异常：" + e.Message);
            }
        }

        /// <summary>
        /// Looks up the site by its exact, case-sensitive name and does nothing when it is absent;
        /// errors are only logged, as there is no progress parameter.
        /// </summary>
        public static void StopDefaultWebSite()
        {
            try
            {
                // ServerManager is disposed by the using block, so the site object must not be
                // kept after it.
                using (var iisManager = new ServerManager())
                {
                    var defaultSite = iisManager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if(null != defaultSite)
                    {
                        defaultSite.Stop();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
            }
        }

        /// <summary>
        /// Same lookup as StopDefaultWebSite; a missing site is a silent no-op.
        /// </summary>
        public static void StartDefaultWebSite()
        {
            try
            {
                using (var iisManager = new ServerManager())
                {
                    var defaultSite = iisManager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (null != defaultSite)
                    {
                        defaultSite.Start();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
            }
        }

        /// <summary>
        /// Returns ObjectState.Unknown both when the site does not exist and when reading it fails.
        /// </summary>
        public static ObjectState GetDefaultWebSiteStatus()
        {
            ObjectState ret = ObjectState.Unknown;
            try
            {
                using (var iisManager = new ServerManager())
                {
                    var defaultSite = iisManager.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (null != defaultSite)
                    {
                        ret = defaultSite.State;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
            }
            return ret;
        }

        /// <summary>
        /// Starts or stops an app pool by invoking the ADSI method named by method, which is why
        /// only the exact, case-sensitive strings "Start" and "Stop" are accepted. Bad arguments
        /// are thrown inside the try and caught by its own catch, so the caller gets two progress
        /// messages and no exception.
        /// </summary>
        public static void ManageAppPoolRun(string appPoolName, String method, IProgress<string> progress = null)
        {
            DirectoryEntry appPools = null;
            string progressInfo = "";
            try
            {
                if (string.IsNullOrEmpty(appPoolName) || string.IsNullOrEmpty(method))
                {
                    progressInfo = "appPoolName和method参数不能为空！";
                    HWProgressUtil.Report(progress, progressInfo);
                    throw new Exception(progressInfo);
                }
                if (!method.Equals("Start") && !method.Equals("Stop"))
                {
                    progressInfo = "method参数只能取值【Start/Stop】，且区分大小写！";
                    HWProgressUtil.Report(progress, progressInfo);
                    throw new Exception(progressInfo);
                }

                progressInfo = "查找应用程序池【" + appPoolName + "】即将开始...";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);
                appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools");
                // DirectoryEntries.Find throws when no child has that name and class, so a missing
                // pool ends up in the catch below.
                var appPool = appPools.Children.Find(appPoolName, "IIsApplicationPool");
                progressInfo = "查找应用程序池【" + appPoolName + "】完成！";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);

                progressInfo = "应用程序池【" + appPoolName + "】执行【" + method + "】即将开始...";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);
                appPool.Invoke(method, null);
                // Commits on the parent AppPools entry after the invoke.
                appPools.CommitChanges();

                progressInfo = "应用程序池【" + appPoolName + "】执行【" + method + "】成功！";
                HWProgressUtil.Report(progress, progressInfo);
                logger.Info(progressInfo);
            }
            catch (Exception e)
            {
                logger.Error("应用程序池【" + appPoolName + "】执行【" + method + "】失败：", e);
                HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】执行【" + method + "】失败：" + e.Message);
            }
            finally
            {
                // The parent entry is closed whether the call succeeded, failed validation or
                // threw.
                if(null != appPools)
                {
                    appPools.Close();
                }
            }
        }

        /// <summary>
        /// Reads the numeric AppPoolState through ADSI and maps 1 to 7 to a state name; for example
        /// 2 gives "Started" and 4 gives "Stopped". Any other number, or any error, leaves
        /// "Unknown", and the final state is reported even after an error.
        /// </summary>
        public static string GetAppPoolState(string appPoolName, IProgress<string> progress)
        {
            string ret = "Unknown";
            DirectoryEntry apppool = null;
            try
            {
                apppool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/" + appPoolName);
                // The unboxing cast throws when the value is not a boxed int; the catch then keeps
                // "Unknown".
                int state = (int)apppool.InvokeGet("AppPoolState");
                switch (state)
                {
                    case 1:
                        ret = "Starting";
                        break;
                    case 2:
                        ret = "Started";
                        break;
                    case 3:
                        ret = "Stopping";
                        break;
                    case 4:
                        ret = "Stopped";
                        break;
                    case 5:
                        ret = "Pausing";
                        break;
                    case 6:
                        ret = "Paused";
                        break;
                    case 7:
                        ret = "Continuing";
                        break;
                    default:
                        ret = "Unknown";
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error("应用程序池【" + appPoolName + "】执行【AppPoolState】失败：", e);
                HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】执行【AppPoolState】失败：" + e.Message);
            }
            finally
            {
                if (null != apppool)
                {
                    apppool.Close();
                }
            }
            HWProgressUtil.Report(progress, "应用程序池【" + appPoolName + "】的状态为【" + ret + "】");
            return ret;
        }

        /// <summary>
        /// Reads the bindings of "Default Web Site" into one HWRevitServerBinding. When several
        /// bindings share a protocol, the last one read sets the port; protocols with no binding
        /// keep -1, and the domain stays empty if no binding has a host.
        /// </summary>
        public static HWRevitServerBinding GetRevitServerBindings()
        {
            HWRevitServerBinding ret = new HWRevitServerBinding();
            try
            {
                using (ServerManager sm = new ServerManager())
                {
                    var site = sm.Sites.FirstOrDefault(s => s.Name == "Default Web Site");
                    if (null != site)
                    {
                        foreach (var eachBinding in site.Bindings)
                        {
                            String protocol = eachBinding.Protocol;
                            String bindingInformation = eachBinding.BindingInformation.ToString();
                            String itemDomain = eachBinding.Host;
                            // Each binding with a non-empty host overwrites the domain, so the
                            // last such binding wins.
                            if (!string.IsNullOrEmpty(itemDomain))
                            {
                                ret.domain = itemDomain;
                            }
                            // Protocol names are lowercased before comparing, so "HTTP" and "http"
                            // match alike.
                            if (protocol.ToLower().Equals("http"))
                            {
                                ret.httpPort = eachBinding.EndPoint.Port;
                            }
                            else if (protocol.ToLower().Equals("https"))
                            {
                                ret.httpsPort = eachBinding.EndPoint.Port;
                            }
                            else if (protocol.ToLower().Equals("net.tcp"))
                            {
                                // net.tcp binding information has the form port:host, so the port
                                // is the text before the first colon; for example "808:*" gives
                                // 808. A non-numeric prefix throws and is logged, and the ports
                                // read so far are kept.
                                ret.nettcpPort = Convert.ToInt32(bindingInformation.Split(':')[0]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("获取revit server绑定信息发生异常：", e);
            }
            return ret;
        }

        /// <summary>
        /// Given a site entry, finds its child of class IIsWebVirtualDir named root, with the name
        /// compared ignoring case, and returns that child's Path. It returns an empty string when
        /// there is no such child, when its Path is null, or on error.
        /// </summary>
        private static string GetROOTWebsitePhysicalPath(DirectoryEntry rootEntry)
        {
            String physicalPath = "";
            try
            {
                foreach (DirectoryEntry eachEntry in rootEntry.Children)
                {
                    if (eachEntry.SchemaClassName == "IIsWebVirtualDir"
                        && eachEntry.Name.ToLower() == "root")
                    {
                        if (eachEntry.Properties["Path"].Value != null)
                        {
                            physicalPath = eachEntry.Properties["Path"].Value.ToString();
                        }
                        else
                        {
                            physicalPath = "";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("发生异常：", e);
            }
            return physicalPath;
        }
    }
}

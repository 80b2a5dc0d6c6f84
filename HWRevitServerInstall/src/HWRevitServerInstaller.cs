/*
 * Automates a server install on Windows. It enables the needed Windows features through DISM,
 * starts the native setup, embeds the setup dialog in a caller-supplied WindowsFormsHost, and
 * clicks through its pages by sending window messages. RunAutoInstall is the main path. It
 * validates the input and fills the static revitServerSetupTitle, which every window lookup, click
 * helper and MakeRSNDotINI depends on, so that step must come first. After setup it adds a
 * localhost line to RSN.ini, copies the controller module into the install folder and stops, then
 * starts, the application pool named after the version year. UpdateControlModule repeats that copy
 * and pool restart for installed versions.
 */
using HWRevitServerInstall.Core;
using HWRevitServerInstall.Core.bean;
using HWRevitServerInstall.Core.constant;
using HWRevitServerInstall.Core.util;
using log4net;
using log4net.Config;
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Reflection;

namespace HWRevitServerInstall {
    public class HWRevitServerInstaller {
        static HWRevitServerInstaller() {
            // The logger is obtained before HWLog4Net.Init runs. The OS name is logged once, when
            // the class is first used.
            logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            HWLog4Net.Init();
            logger.Info("当前系统为【" + HWOSUtil.GetOSFullName() + "】");
        }


        /// <summary>
        /// 等待revit server安装程序启动的超时时限（以秒计时）
        /// </summary>
        private const int second2WaitRevitServerSetupStart = 60;
        /// <summary>
        /// 等待revit server安装程序运行完成的超时时限（以秒计时）
        /// </summary>
        private const int second2WaitRevitServerSetupComplete = 60*60*24;
        /// <summary>
        /// 检测revit server安装包窗口句柄的等待时限（以秒计时）
        /// </summary>
        private const int second2DetectRevitServerSetupWindownHandle = 20;
        /// <summary>
        /// win32接口上窗口类型的类名
        /// </summary>
        private const string revitServerSetupClass = "#32770";
        /// <summary>
        /// win32接口上窗口类型的窗口名titile，即revit server安装窗口的标题
        /// </summary>
        private static string revitServerSetupTitle = "";

        /// <summary>
        /// 为了修改安装窗口的显示样式而设置的WindowsFormsHost控件变量
        /// </summary>
        private static WindowsFormsHost _revitServerWindowsFormsHost;

        /// <summary>
        /// 用来承载自动安装过程中运行的revit server安装窗口
        /// </summary>
        private static Panel _revitServerSetupParentPanel;

        /// <summary>
        /// 日志组件
        /// </summary>
        private static ILog logger;

        /// <summary>
        /// 检测是否已经安装IIS-WebServerRole windows特征
        /// </summary>
        /// <returns>true:已经安装  false:未安装</returns>
        public static async Task<bool> HaveWindowsFeatures2RunRevitServer() {
            bool haveFeature = false;
            bool enableEnglishOutput = true;
            // enableEnglishOutput is set because the checks below compare the output against fixed
            // English text. The listing blocks, so it runs on a worker thread.
            string s = await Task.Run(() => { return HWCMDRunner.Excute_Dism_Get_Features(null, enableEnglishOutput); });
            if(string.IsNullOrEmpty(s)) {
                haveFeature = false;
                logger.Info("没有获取到任何特征，检测不通过。");
                return haveFeature;
            }

            // Both sides are lowercased, so the matches ignore case. Null or empty output has
            // already failed the check above.
            s = s.ToLower();

            if(!s.Contains("The operation completed successfully".ToLower())) {
                haveFeature = false;
                logger.Info("没有正确执行特征获取命令，检测不通过。");
                return haveFeature;
            }

            // The check passes when the feature name appears anywhere in the output; the state
            // reported next to it is not inspected.
            if(s.Contains("IIS-WebServerRole".ToLower())) {
                haveFeature = true;
                logger.Info("检测到有IIS，检测通过了。");
                return haveFeature;
            }

            return haveFeature;
        }

        /// <summary>
        /// 运行revit server安装窗口，自动填写项目并进行安装
        /// </summary>
        /// <param name="revitServerWindowsFormsHost">用来内嵌revit server安装窗口的WindowsFormsHost控件</param>
        /// <param name="installParam">安装参数信息</param>
        /// <param name="installProgress">进度提示回调</param>
        /// <param name="action4AfterInstallFinished">安装完成后的回调动作（如果为null，则不会有安装完成后的回调动作；如果有异常，则通过异常方式抛出错误，并没有回调）</param>
        /// <returns>安装完成后是否需要重启操作系统（true:需要重启系统  false:不需要重启系统）</returns>
        public static async Task<bool> RunAutoInstall(WindowsFormsHost revitServerWindowsFormsHost, HWRevitServerInstallParam installParam, IProgress<string> installProgress, Action<bool, string, string, HWModelServerComponent> action4AfterInstallFinished) {
            // installSuccess stays true unless the controller module copy fails. requiredRestart
            // is the return value, so every exit before the DISM steps returns false.
            bool installSuccess = true;
            bool requiredRestart = false;
            string tip = "";

            //验证管理员权限
            if(!HWEnvironmentUtil.IsAdministrator()) {
                tip = "亲，必须以管理员身份运行红瓦模型服务器安装程序，请关闭后重新运行～";
                HWInstallProgressUtil.ReportProgress(installProgress, tip);
                System.Windows.MessageBox.Show(tip);
                return requiredRestart;
            }

            //先检验是否有安装程序还在运行中
            if(HasEmbedded2GaltariaInstallMain(revitServerWindowsFormsHost)) {
                tip = "安装程序运行中，请稍后...";
                HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
                return requiredRestart;
            }
            // A new panel for this run, created only once no earlier run is still embedded, so a
            // running install keeps the panel it clicks in.
            _revitServerSetupParentPanel = new Panel();

            //1验证环境和初始化必要的变量（如果环境不正确，则抛出异常）
            CheckAutoInstallRevitServerEnvironmentAndInit(revitServerWindowsFormsHost, installParam, installProgress);

            #region 安装MSI FORMAT
            bool enableEnglishOutput = true;
            // The feature list is captured once. The same snapshot is passed to both info calls
            // and to the enable step, including the info call made after enabling.
            string allFeaturesInSystem = await Task.Run(() => { return HWCMDRunner.Excute_Dism_Get_Features(installProgress, enableEnglishOutput); });
            //打印当前启用的windws特征                    
            await Task.Run(() => { return HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput); });
            // When DISM reports a pending restart the run stops here and returns true, so the
            // caller can ask for a reboot before the next attempt.
            if(requiredRestart) {
                logger.Warn("1检测到windows特征需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }

            //提前删除dism.log，避免之前的影响
            string dismLogFileFullPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"Logs\DISM\dism.log");
            try {
                if(File.Exists(dismLogFileFullPath)) {
                    DeleteOperator.DeleteLogFile(dismLogFileFullPath);
                }
            } catch(Exception ex) { logger.Warn(ex); }

            //自动化安装windows特征
            string dismRunResult = await Task.Run(() => { return HWCMDRunner.Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput); });
            if(requiredRestart) {
                logger.Warn("2检测到windows特征安装完成，但是需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }
            // Success is judged only by the English completion phrase. Without it, the callback
            // gets false, the dism.log path and WindowsFeatures, and the method returns false.
            if(dismRunResult.ToLower().IndexOf("The operation completed successfully".ToLower()) == -1) {
                string tipp = "您当前的机器可能不是完整版windows，安装模型服务器所需要的windows特征启用失败。您可以尝试人工安装windows特征，参考如下向导：";
                if(action4AfterInstallFinished != null) {
                    action4AfterInstallFinished.Invoke(false, tipp, dismLogFileFullPath, HWModelServerComponent.WindowsFeatures);
                }
                return requiredRestart;
            }
            //打印当前启用的windws特征                  
            await Task.Run(() => { return HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(installProgress, allFeaturesInSystem, out requiredRestart, enableEnglishOutput); });
            if(requiredRestart) {
                logger.Warn("3检测到windows特征需要重启电脑后重新再次安装才能继续。");
                return requiredRestart;
            }

            //执行aspnet_regiis
            string s = await Task.Run(() => { return HWCMDRunner.Execute_aspnet_regiis_4_Win7(installProgress); });
            HWInstallProgressUtil.ReportProgress(installProgress, s);

            //清理revit server安装生成的日志
            string revitServerSetupWinTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(installParam.setupExePath);
            // The year is the last four characters of the title read from the setup INI. For
            // example, a title ending in 2019 gives 2019 and a temp log name ending in 2019.log. A
            // title shorter than four characters makes Substring throw.
            int len = revitServerSetupWinTitle.Length;
            string year = revitServerSetupWinTitle.Substring(len-4);
            string revitServerLogFileFullPath = Path.Combine(Path.GetTempPath(), "Autodesk Revit Server " + year + ".log");
            try {
                if(File.Exists(revitServerLogFileFullPath)) {
                    DeleteOperator.DeleteLogFile(revitServerLogFileFullPath);
                }
            } catch(Exception ex) { logger.Warn(ex); }

            //2将控制权交给revit server MSI安装窗口
            tip = "正在安装红瓦模型服务器，请稍后...";
            // Starting the setup and waiting for its window blocks, so it runs on a worker thread.
            // When this is called from the UI thread, the await resumes there for EmbedWindow,
            // which receives the handle together with the panel.
            IntPtr revitServerSetupWndPtr = await Task.Run(() => { return StartRevitServerNativeSetup(installParam.setupExePath); });
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupWndPtr);

            //3点击左侧导航栏中的INSTALL项
            HWSetupMessenger.SendClickMessageOnInstallListBoxWin(_revitServerSetupParentPanel.Handle,
                                                                         revitServerSetupClass,
                                                                         revitServerSetupTitle);

            //4继续检测MSI安装程序的窗口句柄，并再次内嵌窗口
            revitServerSetupWndPtr = await Task.Run(() => { return HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle); });
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupWndPtr);

            tip = "正在安装红瓦模型服务器，请稍后...";
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            // Every click in this sequence is preceded by an auto-closing message box whose
            // caption and text are both the current tip.
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            // The accept click is sent before the next-step click, which follows it two steps
            // later.
            HWSetupMessenger.SendClickMessageOnIAcceptButtion(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);

            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            HWSetupMessenger.SendClickMessageOnNextStepButtionAfterIAccept(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);

            //5将控制权交给MSI安装窗口
            revitServerSetupWndPtr = await Task.Run(() => { return HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle); });
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupWndPtr);
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            // A disabled Install button is taken to mean the setup is already installed. The
            // callback then gets success true, an empty log path and RevitServer, and the method
            // returns false.
            if(!HWSetupWindow.IsInstallButtonEnabled(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle)) {
                tip = "亲，您当前机器上已经安装过revit server，无须再次安装。";
                HWInstallProgressUtil.ReportProgress(installProgress, tip);
                HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

                if(action4AfterInstallFinished != null) {
                    string pseudoDismLogFileFullPath = "";
                    action4AfterInstallFinished.Invoke(true, tip, pseudoDismLogFileFullPath, HWModelServerComponent.RevitServer);
                }
                return requiredRestart;
            }

            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            //6设置安装目录并展开设置项
            HWSetupMessenger.SendInstallPathSettingMessage(_revitServerSetupParentPanel.Handle, installParam.installPath, revitServerSetupClass, revitServerSetupTitle);//设置安装目录
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);
            HWSetupMessenger.SendUnfoldSettingWindowMessage(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);//展开折叠项
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            //7设置角色安装选项
            tip = "设置revit server角色，安装进行中......";
            HWInstallProgressUtil.ReportProgress(installProgress, tip);

            // The fixed 2 s pause runs on a worker thread, so the UI thread stays free.
            // GetRoleSelectWindowHandle runs only after the pause ends.
            await Task.Run(() => { Thread.Sleep(2000); });//等待打开角色选择页面的窗口       
            IntPtr roleInstallSettingWindowhandle = HWSetupMessenger.GetRoleSelectWindowHandle(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            // Each of the three role messages receives the whole installParam.roles set;
            // HWSetupMessenger decides which options each one changes.
            HWSetupMessenger.SendSelectInstallHostRoleMessage(roleInstallSettingWindowhandle, installParam.roles);
            HWSetupMessenger.SendSelectInstallAcceleratorRoleMessage(roleInstallSettingWindowhandle, installParam.roles);
            HWSetupMessenger.SendSelectInstallAdminRoleMessage(roleInstallSettingWindowhandle, installParam.roles);

            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            //8设置模型路径
            IntPtr storeLocationSettingWindowhandle = HWSetupMessenger.GetDataStoreSettingWindowHandle(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);
            // Cache and store paths go to the data store window. Both folders were created earlier
            // if they were missing.
            HWSetupMessenger.SendModelCacheDirectorySettingMessage(storeLocationSettingWindowhandle, installParam.centerModelCachePath);
            HWSetupMessenger.SendModeStoreDirectorySettingMessage(storeLocationSettingWindowhandle, installParam.centerModelStorePath);
            HWInstallProgressUtil.ReportProgress(installProgress, tip);
            HWSetupWindow.ShowMessageBoxAndAutoClose(revitServerWindowsFormsHost, tip, tip);

            //9点击安装按钮
            HWSetupMessenger.SendClickMessageOnInstallButton(_revitServerSetupParentPanel.Handle, revitServerSetupClass, revitServerSetupTitle);

            //10将控制权交给安装窗口
            revitServerSetupWndPtr = await Task.Run(() => { return HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2DetectRevitServerSetupWindownHandle); });
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupWndPtr);

            //11等待安装完成
            revitServerSetupWndPtr = await Task.Run(() => { return HWSetupWindow.DetectNativeRevitServerSetupWndh(revitServerSetupClass, revitServerSetupTitle, second2WaitRevitServerSetupComplete); });
            HWSetupWindow.EmbedWindow(revitServerWindowsFormsHost, _revitServerSetupParentPanel, revitServerSetupWndPtr);
            #endregion

            //重写RSN.ini文件，补全RSN配置信息（加入localhost）
            MakeRSNDotINI(installParam.roles);

            //拷贝控制模块并重启应用程序池
            installSuccess = await CopyGaltariaControllerModuleAndRestartAppPool(installParam.setupExePath, installParam.installPath, installParam.controllerModulePath, installProgress);

            // Permissions change only on Windows 7. Failures are logged and never stop the
            // install.
            SetWin7WindowTempDIRPermission();

            #region 安装结束返回调用方回调方法信息
            // With a callback, success triggers a second aspnet_regiis run. Either way the
            // callback receives the setup log path built earlier and RevitServer.
            if(action4AfterInstallFinished != null) {
                logger.Info("--------准备调用安装完成后的回调");
                string tipp = "模型服务器成功安装～";
                if(!installSuccess) {
                    //提示安装失败
                    tipp = "您的机器可能不是完整版的windows，安装模型服务器失败，点击查看详细错误日志。";
                } else
                {
                    //提示安装成功
                    tipp = "模型服务器成功安装～";
                    s = await Task.Run(() => { return HWCMDRunner.Execute_aspnet_regiis_4_Win7(installProgress); });
                    HWInstallProgressUtil.ReportProgress(installProgress, s);
                }
                action4AfterInstallFinished.Invoke(installSuccess, tipp, revitServerLogFileFullPath, HWModelServerComponent.RevitServer);
            }
            #endregion

            if(installSuccess) {
                tip = "红瓦模型服务器安装成功～";
                HWInstallProgressUtil.ReportProgress(installProgress, tip);
            }
            // requiredRestart is always false here, because every case that set it to true
            // returned earlier.
            return requiredRestart;
        }

        #region 获取系统信息
        /// <summary>
        /// 返回当前系统版本信息
        /// </summary>
        /// <returns>当前windows服务器的版本字符串</returns>
        public static string GetOSFullName() {
            return HWOSUtil.GetOSFullName();
        }

        /// <summary>
        /// 检测windows安装的版本是否支持安装revit server中心服务器模型程序
        /// </summary>
        /// <returns>true：支持  false：不支持</returns>
        public static bool IsRightOS2InstallRevitServer() {
            // Matches substrings of the lowercased OS name. For example, a name containing 2008 R2
            // also contains 2008 and is rejected. A null or empty name is rejected too.
            bool isRight = true;
            string osInfo = HWOSUtil.GetOSFullName();
            if(string.IsNullOrEmpty(osInfo)
                || osInfo.ToLower().Contains("2000")
                || osInfo.ToLower().Contains("2003")
                || osInfo.ToLower().Contains("2008")
                || osInfo.ToLower().Contains("xp")) {
                isRight = false;
            }
            return isRight;
        }

        /// <summary>
        /// 检测操作系统当前是否有windows更新需要重启系统
        /// （防止应用安装权限相关的windows特征时，由于没有重启操作系统而导致安装失败的情况）
        /// </summary>
        /// <returns>当前操作系统需要重启系统True，不需要False</returns>
        public static bool HaveWindowsUpdates2WaitReboot() {
            bool rebootRequired = false;

            try {
                // Queried through the Windows Update Agent COM API. If the COM call throws, the
                // error is logged and false is returned.
                WUApiLib.SystemInformation wUInformation = new WUApiLib.SystemInformation();
                rebootRequired = wUInformation.RebootRequired;//boolean：true需要重启系统才能继续安装   false不需要重启系统（需要重启的情况是安装了系统更新的补丁需要重启系统才能生效）
                logger.Info("当前是否有windows更新需要等着去重启系统：" + rebootRequired.ToString());
            } catch(Exception ex) {
                logger.Error("获取是否需要重启电脑状态发生异常：", ex);
            }

            return rebootRequired;
        }
        #endregion

        #region 更新控制模块
        /// <summary>
        /// Callers await completion, which includes restarting each app pool; errors are only
        /// logged. An invalid version or a missing install returns from the whole method, so the
        /// remaining versions are not processed.
        /// </summary>
        public static async Task UpdateControlModule(Dictionary<int, string> controlModulePackageInfos) {
            try {
                // Null or empty input returns at once without reading install infos.
                if(controlModulePackageInfos == null || controlModulePackageInfos.Count == 0) { return; }

                // Install infos are keyed by the same int version as the package dictionary. That
                // key ties each package to its install folder and to the pool name built below.
                Dictionary<int, RevitServerInstallInfo> revitServerInstallInfos = HWRevitServer.GetInstallInfos(false);
                foreach(int revitServerVersion in controlModulePackageInfos.Keys) {
                    string newControllerModulePath = controlModulePackageInfos[revitServerVersion];
                    logger.Info("revitServerVersion:" + revitServerVersion);
                    logger.Info("newControllerModulePath:" + newControllerModulePath);

                    //检查新旧控制模块的版本号是否有效
                    string cmNewVersion = HWRevitServerControlModuleUtil.GetVersion(newControllerModulePath);
                    logger.Info("cmNewVersion:" + cmNewVersion);
                    // A version of 0.0.0 counts as invalid, both for the new package here and for
                    // the installed module below.
                    if(string.IsNullOrEmpty(cmNewVersion) || cmNewVersion.Equals("0.0.0")) { logger.Error("升级控制模块发生异常：新的控制模块包下的版本号属性值无效！"); return; }
                    if(!revitServerInstallInfos.Keys.Contains(revitServerVersion)) { logger.Error("升级控制模块发生异常：本地没有安装对应的revit server版本【" + revitServerVersion + "】，不能执行该revit server版本的控制模块更新！"); return; }

                    string installPath = revitServerInstallInfos[revitServerVersion].installPath;
                    logger.Info("installPath:" + installPath);
                    string cmOldVersion = HWRevitServerControlModuleUtil.GetVersion(installPath);
                    logger.Info("cmOldVersion:" + cmOldVersion);
                    if(string.IsNullOrEmpty(cmOldVersion) || cmOldVersion.Equals("0.0.0")) { logger.Warn("当前revit server版本【" + revitServerVersion + "】下没有读取到有效的控制模块版本号信息，可能不是红瓦的模型服务器的revit server，不能执行更新控制模块操作。"); return; }

                    List<string> files = GetFileList(newControllerModulePath, new List<string>());
                    foreach(string copyFromPath in files) {
                        string copy2Path = installPath;
                        // The package root in each source path is replaced with installPath. For
                        // example, with package root D:\pkg, the file D:\pkg\bin\a.dll is copied
                        // to installPath\bin\a.dll. No folder is created, so a missing subfolder
                        // makes File.Copy throw and the outer catch ends the whole update.
                        copy2Path = copyFromPath.Replace(newControllerModulePath, copy2Path);
                        copy2Path = Path.Combine(copy2Path);
                        logger.Info("======开始：覆盖方式拷贝文件【" + copyFromPath + "】到【" + copy2Path + "】");
                        File.Copy(copyFromPath, copy2Path, true);
                        logger.Info("======完成：覆盖方式拷贝文件【" + copyFromPath + "】到【" + copy2Path + "】");
                    }
                    // The pool name is the prefix plus the version key, so version 2019 gives
                    // RevitServerAppPool2019. The 4 s pause between Stop and Start runs on a
                    // worker thread.
                    string appPoolName = "RevitServerAppPool" + revitServerVersion;
                    HWIISUtil.ManageAppPoolRun(appPoolName, "Stop");
                    await Task.Run(() => { Thread.Sleep(4000); });
                    HWIISUtil.ManageAppPoolRun(appPoolName, "Start");
                }
                return;
            } catch(Exception ex) {
                logger.Error("升级控制模块发生异常：", ex);
            }
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// 检测当前安装主进程是否已经创建了程序窗口
        /// </summary>
        /// <param name="revitServerWindowsHost">进度窗口叠加在程序窗口上时的宿主控件</param>
        /// <returns>True:创建程序窗口，False:未创建</returns>
        private static bool HasEmbedded2GaltariaInstallMain(WindowsFormsHost revitServerWindowsHost) {
            string msg = "";
            if(revitServerWindowsHost == null) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的用来内嵌revit server安装程序窗口的WindowsFormsHost控件。";
                logger.Error(msg);
                throw new Exception(msg);
            }
            // Only a Panel child can hold an embedded setup window. No child, or any other control
            // type, counts as no embedded run.
            Control hostControl = revitServerWindowsHost.Child;
            if(hostControl == null) { return false; }
            if(!(hostControl is Panel)) { return false; }
            // Only direct children of the panel are searched, matched by the setup class and the
            // current revitServerSetupTitle.
            IntPtr winHandle = HWWin32API.FindWindowEx((hostControl as Panel).Handle, IntPtr.Zero, revitServerSetupClass, revitServerSetupTitle);
            if(winHandle != IntPtr.Zero) { return true; }
            return false;
        }

        /// <summary>
        /// 启动revit server自身的安装窗口，并等待安装窗口出现
        /// </summary>
        /// <param name="revitServerSetupFullPath">revit server安装程序（MSI格式）的绝对路径</param>
        /// <returns>revit server安装窗口的PINVOKE窗口句柄</returns>
        private static IntPtr StartRevitServerNativeSetup(string revitServerSetupFullPath) {
            // A setup window already open is sent WM_CLOSE before a new process starts, so the
            // polling below looks for a fresh window.
            IntPtr revitServerSetupWinPtr = HWSetupWindow.GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle);
            string msg = "";
            if(revitServerSetupWinPtr != IntPtr.Zero) {
                try {
                    HWWin32API.SendMessage(revitServerSetupWinPtr, HWWin32API.WM_CLOSE, IntPtr.Zero, "0");
                } catch(Exception) {
                    msg = "红瓦模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装。";
                    logger.Error(msg);
                    throw new Exception(msg);
                }
            }
            // Disposing the Process object only releases the handle. The setup keeps running and
            // is tracked afterwards only through its window.
            using(Process process = new Process()) {
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = revitServerSetupFullPath;
                process.Start();
            }
            logger.Info("-----启动了revit server安装进程～");
            IntPtr ptr = new IntPtr(0);
            // Polls every 10 ms and adds the nominal sleep time to a counter. Once the counter
            // passes 60000 ms (second2WaitRevitServerSetupStart × 1000), it throws. The real wait
            // can be longer, because Sleep(10) often lasts more than 10 ms.
            int time = 0;
            while((ptr = HWSetupWindow.GetRevitServerSetupWinPtr(revitServerSetupClass, revitServerSetupTitle)) == IntPtr.Zero) {
                Thread.Sleep(10);
                time += 10;
                if(time > (second2WaitRevitServerSetupStart * 1000)) {
                    msg = "红瓦模型服务器安装过程发生异常：请关闭安装程序，重新运行安装程序，尝试重新安装。";
                    logger.Error(msg);
                    throw new Exception(msg);
                }
            }
            return ptr;
        }

        /// <summary>
        /// 检测revit server模型安装环境，不符合条件则抛出异常
        /// </summary>
        /// <param name="revitServerWindowsFormsHost">用来显示自动安装模块进度条的宿主，不能为null</param>
        /// <param name="revitServerInstallParam">revi server安装参数</param>
        /// <param name="installProgress">进度条回调</param>
        private static void CheckAutoInstallRevitServerEnvironmentAndInit(WindowsFormsHost revitServerWindowsFormsHost, HWRevitServerInstallParam revitServerInstallParam, IProgress<string> installProgress) {
            string msg = "";
            // The host and parameter object are checked first. The title is then read from the
            // setup INI before the path checks, so it is set even when a later check throws.
            if(revitServerWindowsFormsHost == null) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的WindowsFormsHost控件！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }

            if(revitServerInstallParam == null) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数HWRevitServerInstallParam！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }

            //先初始化必要的变量：revit server安装窗口的标题
            revitServerSetupTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(revitServerInstallParam.setupExePath);
            string revitServerSetupFullPath = revitServerInstallParam.setupExePath;
            string revitServerInstallPath = revitServerInstallParam.installPath;
            string controlModuleSourcePath = revitServerInstallParam.controllerModulePath;
            string revitServerCenterModelStorePath = revitServerInstallParam.centerModelStorePath;
            string revitServerModelCachePath = revitServerInstallParam.centerModelCachePath;
            HashSet<RevitServerRole> selectedRevitServerRoles = revitServerInstallParam.roles;

            // Store, install, setup and control module paths must all be non-empty. Any empty one
            // throws after being reported to progress and logged.
            if(string.IsNullOrEmpty(revitServerCenterModelStorePath) || string.IsNullOrEmpty(revitServerInstallPath) || string.IsNullOrEmpty(revitServerSetupFullPath) || string.IsNullOrEmpty(controlModuleSourcePath)) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（模型存储路径、安装路径、revit server安装程序setup.exe的路径和控制模块的路径都不能为null）！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }
            // The setup file and the control module folder must already exist. The install, store
            // and cache folders are created when missing, with a progress note for each.
            if(!File.Exists(revitServerSetupFullPath)) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（revit server安装程序文件【" + revitServerSetupFullPath + "】不存在）！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }
            if(!Directory.Exists(controlModuleSourcePath)) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（控制模块目录【" + controlModuleSourcePath + "】不存在）！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }
            if(!Directory.Exists(revitServerInstallPath)) {
                Directory.CreateDirectory(revitServerInstallPath);
                msg = "指定的revit server安装路径【" + revitServerInstallPath + "】不存在，程序自动创建完成。";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Info(msg);
            }
            if(!Directory.Exists(revitServerCenterModelStorePath)) {
                Directory.CreateDirectory(revitServerCenterModelStorePath);
                msg = "指定的revit server模型存储路径【" + revitServerCenterModelStorePath + "】不存在，程序自动创建完成。";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Info(msg);
            }
            if(!Directory.Exists(revitServerModelCachePath)) {
                Directory.CreateDirectory(revitServerModelCachePath);
                msg = "指定的revit server模型缓存路径【" + revitServerModelCachePath + "】不存在，程序自动创建完成。";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Info(msg);
            }

            // At least one role is required. The same set is later passed whole to the role
            // messages and to MakeRSNDotINI.
            if(selectedRevitServerRoles == null || selectedRevitServerRoles.Count == 0) {
                msg = "红瓦模型服务器安装过程发生异常：请指定有效的revit server安装参数（至少需要指定一个revit server角色）！";
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                logger.Error(msg);
                throw new Exception(msg);
            }

            // The host is stored only after every check has passed.
            _revitServerWindowsFormsHost = revitServerWindowsFormsHost;
        }

        private static void MakeRSNDotINI(HashSet<RevitServerRole> roles2Install) {
            // Only role sets that include Host get the localhost entry. Any other set leaves
            // RSN.ini untouched.
            if(roles2Install == null || roles2Install.Count == 0 || !roles2Install.Contains(RevitServerRole.Host)) { return; }
            
            string AppDateFullPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The folder name is the setup title without its first nine characters; a title
            // shorter than nine characters throws. If that Config folder does not exist, nothing
            // is written.
            string instanceDatePath = Path.Combine(AppDateFullPath, "Autodesk", revitServerSetupTitle.Substring(9), "Config");
            if(Directory.Exists(instanceDatePath)) {
                string RSNDotINIFullPath = Path.Combine(instanceDatePath, "RSN.ini");
                List<string> RSNContainers = ReadRSNDotINI(RSNDotINIFullPath);
                if(RSNContainers.Contains("localhost") || RSNContainers.Contains(Environment.MachineName.ToLower()) || RSNContainers.Contains("127.0.0.1")) { return; }
                // Append keeps the entries already in the file, ending its last line first when it
                // has no line break. Create is used only when the file does not exist yet.
                FileMode fileMode = File.Exists(RSNDotINIFullPath) ? FileMode.Append : FileMode.Create;
                FileStream fs = null;
                StreamWriter sw = null;
                try {
                    // The existing text is read with ReadAllText before the write stream opens,
                    // while the file is not yet held for writing.
                    string RSNText = fileMode == FileMode.Append ? File.ReadAllText(RSNDotINIFullPath) : "";
                    fs = new FileStream(RSNDotINIFullPath, fileMode, FileAccess.Write);
                    sw = new StreamWriter(fs);
                    if(RSNText.Length > 0 && !RSNText.EndsWith("\n")) { sw.WriteLine(); }
                    sw.WriteLine("localhost");
                } catch(Exception ex) {
                    logger.Error("发生异常：", ex);
                } finally {
                    // The writer is closed before the stream, so buffered text is flushed. Errors
                    // are only logged, and the method returns normally.
                    if(sw != null) { sw.Close(); }
                    if(fs != null) { fs.Close(); }
                }
            }
        }

        private static List<string> ReadRSNDotINI(string RSNDotINIFullPath) {
            List<string> RSNContainers = new List<string>();
            // A missing file gives an empty list, and MakeRSNDotINI then creates the file with
            // FileMode.Create.
            if(!File.Exists(RSNDotINIFullPath)) { return RSNContainers; }
            FileStream fs = null;
            StreamReader sr = null;
            try {
                fs = new FileStream(RSNDotINIFullPath, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs);
                string line;
                while((line = sr.ReadLine()) != null) {
                    // The count check runs before each add, so counts 0 to 100 still add a line
                    // and at most 101 lines are kept. Lines after that are never compared.
                    if(RSNContainers.Count > 100) { break; }
                    RSNContainers.Add(line.ToLower());
                }
                return RSNContainers;
            } catch(Exception ex) {
                // On a read error, the lines read so far are returned.
                logger.Error("发生异常", ex);
                return RSNContainers;
            } finally {
                if(sr != null) { sr.Close(); }
                if(fs != null) { fs.Close(); }
            }
        }

        /// <summary>
        /// 复制控制模块（覆盖拷贝到revit server安装目录下对应年号的目录中），同时重启iis的RevitServerAppPool应用程序池
        /// </summary>
        private static async Task<bool> CopyGaltariaControllerModuleAndRestartAppPool(string setupExePath, string installPath, string controllerModulePath, IProgress<string> installProgress) {
            bool success = true;
            string msg = "";
            try {
                // Empty arguments throw into the catch below. The catch reports to progress, shows
                // a message box and returns false.
                if(string.IsNullOrEmpty(setupExePath) || string.IsNullOrEmpty(installPath) || string.IsNullOrEmpty(controllerModulePath)) {
                    throw new Exception("参数不能为空！");
                }
                logger.Info("----------------开始：拷贝模块文件----------------");
                logger.Info("controllerModulePath:" + controllerModulePath);
                //得到正在安装的revit server版本
                string revitServerSetupWinTitle = HWSetupWindow.GetRevitServerSetupMainWinTitleInSetupINI(setupExePath);
                int len = revitServerSetupWinTitle.Length;
                string year = revitServerSetupWinTitle.Substring(len - 4);

                //组织文件拷贝目标目录
                foreach(string copyFromPath in GetFileList(controllerModulePath, new List<string>())) {
                    // Targets sit under installPath plus "Revit Server " and the year. For
                    // example, with module root D:\cm, the file D:\cm\web.config and year 2019,
                    // the copy goes to installPath\Revit Server 2019\web.config.
                    string copy2Path = Path.Combine(installPath, "Revit Server " + year);
                    copy2Path = copyFromPath.Replace(controllerModulePath, copy2Path);
                    copy2Path = Path.Combine(copy2Path);
                    logger.Info("copy2Path:" + copy2Path);
                    // A missing target folder marks the copy as failed, but the loop goes on, so
                    // the other files are still copied and the pool still restarts.
                    if(!Directory.Exists(new FileInfo(copy2Path).DirectoryName)) {
                        success = false;
                        continue;
                    }
                    logger.Info("======开始：覆盖方式拷贝文件【" + copyFromPath + "】到【" + copy2Path + "】");
                    File.Copy(copyFromPath, copy2Path, true);
                    logger.Info("======完成：覆盖方式拷贝文件【" + copyFromPath + "】到【" + copy2Path + "】");
                }

                // The pool name is built from the same four-character year, for example
                // RevitServerAppPool2019.
                string appPoolName = "RevitServerAppPool" + year;
                HWIISUtil.ManageAppPoolRun(appPoolName, "Stop");
                await Task.Run(() => { Thread.Sleep(4000); });
                HWIISUtil.ManageAppPoolRun(appPoolName, "Start");

                logger.Info("----------------完成：拷贝模块文件----------------");
            } catch(Exception ex) {
                success = false;
                msg = "拷贝模块过程发出错误：" + ex.Message;
                HWInstallProgressUtil.ReportProgress(installProgress, msg);
                System.Windows.MessageBox.Show(msg);
                logger.Error("拷贝模块过程发出错误：", ex);
            }
            return success;
        }

        /// <summary>
        /// 递归方式遍历获取目录下所有的文件
        /// </summary>
        /// <param name="path">要遍历的文件目录</param>
        /// <param name="fileList">用来收集文件路径的集合</param>
        /// <returns></returns>
        private static List<string> GetFileList(string path, List<string> fileList) {
            try {
                // The walk is depth first: a folder's files are added before those of its
                // subfolders. The recursive call's return value is ignored because every level
                // appends to the same list.
                DirectoryInfo info = new DirectoryInfo(path);
                FileInfo[] files = info.GetFiles();
                DirectoryInfo[] dirs = info.GetDirectories();

                //获取文件
                foreach(FileInfo file in files) {
                    fileList.Add(file.FullName);
                }

                //获取子目录下的文件
                foreach(DirectoryInfo dir in dirs) {
                    GetFileList(dir.FullName, fileList);
                }
                return fileList;
            } catch(Exception ex) { logger.Error("获取文件异常：", ex); return fileList; }
        }

        /// <summary>
        /// 给C:\windows\temp目录赋予完全控制权限
        /// </summary>
        private static void SetWin7WindowTempDIRPermission() {
            try {
                // Only Windows 7 is changed; on other systems the method does nothing.
                if(HWOSUtil.IsWindows7()) {
                    string dir = Path.Combine(Environment.GetEnvironmentVariable("windir"), "Temp");
                    DirectoryInfo directInfo = new DirectoryInfo(dir);
                    DirectorySecurity directorySecurity = directInfo.GetAccessControl(AccessControlSections.All);
                    //InheritanceFlags.ObjectInherit并不是针对文件夹本身说明的，而是说子内容会继承权限
                    //为了子文件夹能够继承权限，此时InheritanceFlags值为InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit
                    InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                    //PropagationFlags设置为None此权限会被应用于本文件夹、其子文件夹和文件中
                    FileSystemAccessRule authorizedUsersRule = new FileSystemAccessRule("IIS_IUSRS", FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow);
                    bool isModified = false;
                    // Add merges the rule into the ACL read above. SetAccessControl writes the
                    // result back, and isModified reports whether the merge changed anything.
                    directorySecurity.ModifyAccessRule(AccessControlModification.Add, authorizedUsersRule, out isModified);
                    directInfo.SetAccessControl(directorySecurity);
                    logger.Info("当前系统是win7，给" + dir + "】设置完全控制权限的结果为：" + isModified);
                }
            } catch(Exception ex) {
                logger.Error("当前系统是win7，给系统临时目录（C:\\windows\\temp）设置完全控制权限发生异常：", ex);
            }
        }

        #endregion
    }
}

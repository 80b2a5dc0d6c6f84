/*
 * Drives the model server install and reports its outcome through InstallFinishedEvent, with
 * InstallingEvent carrying progress tips. Install either installs only the manager or unpacks the
 * setup and control module zips into temp folders and runs the automatic setup. If that setup
 * reports that a restart is needed, the user is offered a restart and the run ends as failed. The
 * manager is installed only after the server setup succeeds. Exceptions from any step are caught
 * in Install, logged and reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using HWInstallProcess.api.bean;
using HWRevitServerInstall;
using HWRevitServerInstall.Core.bean;
using HWRevitServerInstall.Core.constant;
using JALLATIX.Collaborate.Installation.Utils;

namespace JALLATIX.Collaborate.Installation.Core
{
    /// <summary>
    /// Installs the model server: Revit Server with its control module, when a setup zip is given,
    /// then the model server manager.
    /// </summary>
    public class RvtServerInstallService
    {
        /// <summary>
        /// Passed to HWRevitServerInstaller.RunAutoInstall for the setup's user interface.
        /// </summary>
        private readonly WindowsFormsHost _windowsFormsHost;

        /// <summary>
        /// Whether it succeeded, the tip, the log path and the component concerned.
        /// </summary>
        public event Action<bool, string, string, HWModelServerComponent> InstallFinishedEvent;

        /// <summary>
        /// Raised with each tip that RunAutoInstall reports through the Progress created in
        /// InstallRevitServer.
        /// </summary>
        public event Action<string> InstallingEvent;

        public RvtServerInstallService(WindowsFormsHost windowsFormsHost)
        {
            _windowsFormsHost = windowsFormsHost;
        }

        /// <summary>
        /// setupZip and controlModuleZip are null where only the manager is installed.
        /// </summary>
        public async Task Install(string installDir, string storageDir, Tuple<int, SoftPublishVersionInfo, string> setupZip,
            Tuple<int, SoftPublishVersionInfo, string> controlModuleZip, Tuple<int, SoftPublishVersionInfo, string> managerZip)
        {
            try
            {
                // Item3 of each tuple is the local zip path. In the manager-only path, the event
                // still names the RevitServer component.
                if (setupZip == null)
                {
                    bool success = await InstallManager(installDir, managerZip.Item3);
                    InstallFinishedEvent?.Invoke(success, success ? "" : "安装协同大师模型服务端失败!", "", HWModelServerComponent.RevitServer);
                    return;
                }
                // When setupZip is given, controlModuleZip must also be non-null; otherwise the
                // null access throws and is reported by the handler below.
                await InstallRevitServer(installDir, storageDir, setupZip.Item3, controlModuleZip.Item3, managerZip.Item3);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                // The exception message becomes the tip and the log path is "".
                InstallFinishedEvent?.Invoke(false, ex.Message, "", HWModelServerComponent.RevitServer);
            }
        }

        private async Task InstallRevitServer(string installDir, string storageDir, string setupZip, string controlModuleZip, string managerZip)
        {
            // Each zip goes into its own new GUID folder under the temp path; the two extractions
            // run one after the other.
            string setupDir = await ExtractToTemp(setupZip);
            string controlModuleDir = await ExtractToTemp(controlModuleZip);
            // Takes the first setup.exe found anywhere under the folder; First throws if there is
            // none, which Install catches. For storageDir D:\Data, the store becomes
            // D:\Data\ModelStore and the cache D:\Data\ModelCache.
            HWRevitServerInstallParam param = new HWRevitServerInstallParam
            {
                setupExePath = Directory.GetFiles(setupDir, "setup.exe", SearchOption.AllDirectories).First(),
                installPath = installDir,
                // The control module zip holds one folder named like the zip, as MainUpdateWindow reads it.
                controllerModulePath = Path.Combine(controlModuleDir, Path.GetFileNameWithoutExtension(controlModuleZip)),
                centerModelStorePath = Path.Combine(storageDir, "ModelStore"),
                centerModelCachePath = Path.Combine(storageDir, "ModelCache"),
                roles = new HashSet<RevitServerRole> { RevitServerRole.Host, RevitServerRole.Accelerator, RevitServerRole.Admin }
            };

            // Set only if RunAutoInstall invokes the callback, so null means no outcome was
            // reported.
            Tuple<bool, string, string, HWModelServerComponent> result = null;
            // Progress<string> posts each tip to the synchronization context that is current when
            // it is created.
            bool requiredRestart = await HWRevitServerInstaller.RunAutoInstall(_windowsFormsHost, param,
                new Progress<string>(tip => InstallingEvent?.Invoke(tip)),
                (success, tip, logPath, component) => result = Tuple.Create(success, tip, logPath, component));

            if (requiredRestart)
            {
                // Yes is the default button. Whatever the answer, the run is reported as failed
                // for the WindowsFeatures component.
                if (MessageBox.Show("安装模型服务端需要先重新启动操作系统，重启后请重新运行安装程序。\r\n\r\n是否要立即重新启动？", "警告消息",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                {
                    CommonUtils.Restart();
                }
                InstallFinishedEvent?.Invoke(false, "需要重新启动操作系统后重新安装模型服务端。", "", HWModelServerComponent.WindowsFeatures);
                return;
            }
            if (result == null)
            {
                InstallFinishedEvent?.Invoke(false, "模型服务端安装未完成。", "", HWModelServerComponent.RevitServer);
                return;
            }
            // && skips the manager when the server failed. The event carries the server's tip, log
            // path and component even when the manager step is what fails.
            bool installed = result.Item1 && await InstallManager(installDir, managerZip);
            InstallFinishedEvent?.Invoke(installed, result.Item2, result.Item3, result.Item4);
        }

        /// <summary>
        /// The model server manager, as MainUpdateWindow installs it.
        /// </summary>
        private static Task<bool> InstallManager(string installDir, string managerZip)
        {
            // The manager goes into installDir plus Constant.RevitServerModelMgrDirName, with no
            // menu uninstall link and no after-unpack step.
            return Task.Run(() => AddinInstallService.InstallProduct(Path.Combine(installDir, Constant.RevitServerModelMgrDirName), managerZip,
                Constant.XTModelServerMgrExeName, Constant.XTModelServerMgrLnkName, Constant.XTModelServerProductID, false,
                Constant.XTModelServerProductInstallConfig, null));
        }

        private static Task<string> ExtractToTemp(string zipPath)
        {
            return Task.Run(() =>
            {
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                ZipFile.ExtractToDirectory(zipPath, dir);
                return dir;
            });
        }
    }
}

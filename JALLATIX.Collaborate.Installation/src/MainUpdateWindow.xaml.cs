/*
 * Updates a product in a window that downloads, extracts and registers a new version next to the
 * current one, then closes itself and exposes InstallSuccess to the caller. The Loaded handler
 * branches on product ID. The client path downloads one package. The model server path downloads
 * the manager package plus a control-module package for each local Revit Server version whose
 * module version differs from the server's. Progress from every service feeds one handler that
 * scales it against the summed package size, and extraction runs off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace JALLATIX.Collaborate.Installation
{
    /// <summary>
    /// MainUpdateWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainUpdateWindow : Window
    {
        private readonly int _productId;
        /// <summary>
        /// Parent of the current install folder, so each new version folder is created beside the
        /// old one.
        /// </summary>
        private readonly string _updateDir = "";
        private readonly string _userId = "";
        private string _domainName = "";
        /// <summary>
        /// Sum of ProductSize over every package subscribed to progress; the progress percentage is
        /// computed against it.
        /// </summary>
        private long _packageTotalSize;

        /// <summary>
        /// Shared setup for the public constructor: the cancel button closes the window, and all
        /// update work starts on Loaded.
        /// </summary>
        private MainUpdateWindow()
        {
            InitializeComponent();
            _btn_cancel.Click += (sender, e) => { Close(); };
            this.Loaded += MainUpdateWindow_Loaded;
        }

        /// <summary>
        /// For example, curDir C:\alvotor\X gives _updateDir C:\alvotor.
        /// </summary>
        public MainUpdateWindow(int productId, string curDir, string userId, string domainName) : this()
        {
            _productId = productId;
            _updateDir = Path.GetDirectoryName(curDir);
            _userId = userId;
            _domainName = domainName;
        }


        /// <summary>
        /// 获取本次升级是成功还是失败
        /// </summary>
        public bool InstallSuccess { get; private set; }

        /// <summary>
        /// This is async void because it is an event handler, so every exception is caught and
        /// logged here. The finally block closes the window on every path, including the early
        /// return, which lets ShowDialog in the caller return.
        /// </summary>
        private async void MainUpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _text_downloading.Visibility = Visibility.Visible;
                _textBlock_install.Visibility = Visibility.Hidden;
                _btn_cancel.IsEnabled = false;



                if (_productId == Constant.XTProductID)
                {

                    //判断是否存在C盘等项目数据
                    if (CheckProjectData.Run() == false)
                    {
                        // Leaving here still runs finally, which closes the window with
                        // InstallSuccess false.
                        return;
                    }
                    HWInstallProcess.IProductPackageDownload downloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetService(_userId, _domainName);
                    downloadService.DownloadEvent += DownloadService_DownloadEvent;
                    _packageTotalSize = downloadService.ProductSize;
                    var packageInfos = await downloadService.DownloadPackage();
                    _text_downloading.Visibility = Visibility.Hidden;
                    _textBlock_install.Visibility = Visibility.Visible;

                    // Only the first returned package is used: Item3 is the downloaded zip path
                    // and Item2 carries the version that names the target folder.
                    var packageInfo = packageInfos[0];
                    string zipPath = packageInfo.Item3;
                    // Null means an old folder of that name could not be deleted and the user was
                    // told; nothing is installed then.
                    string productDir = GetInstallDir(packageInfo.Item2.version);
                    if (productDir != null)
                    {
                        if (await ExtractToDirectoryAsync(zipPath, productDir))
                        {
                            Utils.CommonUtils.GetStartMenuDir();
                            Utils.CommonUtils.ClearAddin(false);
                            Utils.CommonUtils.CreateShortCutToMenuAndDeskTop(System.IO.Path.Combine(productDir, Constant.XTClientExeName), Constant.XTClientLnkName);
                            Utils.CommonUtils.CreateUninstallLnk(productDir, Constant.XTProductID, Constant.XTUninstallName, true);
                            //保存安装配置文件, 给卸载做参考
                            Utils.CommonUtils.HandleInstallXml(Constant.XTProductInstallConfig, productDir);

                            // Set before the autostart registry write, so a failed write still
                            // counts as a successful update.
                            InstallSuccess = true;
                            //设置开机自动启动
                            PoweredUp(productDir, true);
                        }
                    }
                }
                else
                {
                    HWInstallProcess.IProductPackageDownload packageDownloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetModelServerMgrService(_userId, _domainName);
                    packageDownloadService.DownloadEvent += DownloadService_DownloadEvent;
                    _packageTotalSize = packageDownloadService.ProductSize;

                    //查询本地模型服务端信息
                    var localServerInfos = await HWRevitServerInstall.HWRevitServer.GetInstallInfosAsync(false);
                    Logger.Instance.Log(localServerInfos.Count.ToString());
                    //构造一个服务端版本对应的更新下载的服务端
                    Dictionary<int, HWInstallProcess.IProductPackageDownload> downloadSrvMap = 
                        new Dictionary<int, HWInstallProcess.IProductPackageDownload>();
                    foreach (var kv in localServerInfos)
                    {
                        // One control-module service per locally installed Revit Server version,
                        // queried against the common server domain rather than the domain passed
                        // in.
                        var downloadServerModel = HWInstallProcess.XTPackageDownloadServerFactory.Instance
                            .GetModelControlServerService(kv.Value.version, _userId, Utils.ServerInfoConfig.Instance.CommonServerDomain);
                        Logger.Instance.Log($"本地版本: {kv.Value.controlModuleVersion}, 服务器版本: {downloadServerModel.Version}");
                        // Server and local module versions are compared without regard to case.
                        // Only differing versions are queued, keyed by the local Revit Server
                        // version, and their size joins the progress total.
                        if (string.Equals(downloadServerModel.Version, kv.Value.controlModuleVersion, StringComparison.CurrentCultureIgnoreCase) == false)
                        {
                            downloadSrvMap[kv.Value.version] = downloadServerModel;
                            downloadServerModel.DownloadEvent += DownloadService_DownloadEvent;
                            _packageTotalSize += downloadServerModel.ProductSize;
                        }
                    }
                    //等待下载
                    var modelServerPackage = await packageDownloadService.DownloadPackage();

                    //解压已下载的控制系统模块, 准备更新
                    Dictionary<int, string> map = new Dictionary<int, string>();
                    var tempDir = Path.GetTempPath();
                    Logger.Instance.Log(downloadSrvMap.Count.ToString());
                    foreach (var downloadService in downloadSrvMap)
                    {
                        var downloadedPacakgeInfo = await downloadService.Value.DownloadPackage();
                        var packageInfo = downloadedPacakgeInfo[0];
                        // Each module gets its own GUID-named temp folder, so the extractions do
                        // not collide.
                        var dir = Path.Combine(tempDir, Guid.NewGuid().ToString());
                        if (!await ExtractToDirectoryAsync(packageInfo.Item3, dir))
                        {
                            // A module that fails to extract is left out of map, so its Revit
                            // Server version is not updated.
                            continue;
                        }
                        string controlModuleName = Path.GetFileNameWithoutExtension(packageInfo.Item3);
                        // The module is expected in a subfolder named after the zip: a zip named
                        // Module.zip gives <temp>\<guid>\Module.
                        map[downloadService.Key] = Path.Combine(dir,  controlModuleName);
                    }

                    _text_downloading.Visibility = Visibility.Hidden;
                    _textBlock_install.Visibility = Visibility.Visible;
                    // As in the client path, only the first manager package is used.
                    var serverPackageInfo = modelServerPackage[0];
                    string serverZipPath = serverPackageInfo.Item3;
                    string serverDir = GetInstallDir(serverPackageInfo.Item2.version);
                    if (serverDir != null)
                    {
                        if (await ExtractToDirectoryAsync(serverZipPath, serverDir))
                        {
                            Utils.CommonUtils.CreateShortCutToMenuAndDeskTop(System.IO.Path.Combine(serverDir, Constant.XTModelServerMgrExeName), Constant.XTModelServerMgrLnkName);
                            Utils.CommonUtils.CreateUninstallLnk(serverDir, Constant.XTModelServerProductID, Constant.XTUninstallName, false);
                            Utils.CommonUtils.HandleInstallXml(Constant.XTModelServerProductInstallConfig, serverDir);
                            // Control modules are updated only after the manager was extracted,
                            // and only when at least one module is queued.
                            if (map.Count > 0)
                            {
                                await HWRevitServerInstall.HWRevitServerInstaller.UpdateControlModule(map);
                            }


                            InstallSuccess = true;
                            //设置开机自动启动
                            PoweredUp(serverDir, true);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
            finally
            {
                Close();
            }
        }

        /// <summary>
        /// 开机自动启动
        /// </summary>
        /// <param name="productDir"></param>
        /// <param name="poweredUp"></param>
        private bool PoweredUp(string productDir, bool poweredUp)
        {
            try
            {
                const string KEY = @"SOFTWARE\Wow6432node\Microsoft\Windows\Currentversion\Run";
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
                {
                    if (poweredUp)
                    {
                        // The path is wrapped in quotes because install folders can contain
                        // spaces.
                        key.SetValue(
                            "HWTeamworkMaster", String.Format("\"{0}\"", Path.Combine(productDir, _productId == Constant.XTProductID ? Constant.XTClientExeName : Constant.XTModelServerMgrExeName)));
                    }
                    else
                    {
                        // Checking first avoids the exception DeleteValue raises when the value is
                        // absent.
                        if (key.GetValue("HWTeamworkMaster") != null)
                        {
                            key.DeleteValue("HWTeamworkMaster");
                        }
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }


        /// <summary>
        /// Extraction runs on the thread pool to keep the window responsive; a failure is logged
        /// and shown, and the method returns false instead of throwing.
        /// </summary>
        private async Task<bool> ExtractToDirectoryAsync(string zipSource, string dest)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // ZipFile.ExtractToDirectory fails when a target file already exists, which is
                    // why GetInstallDir empties the destination first.
                    ZipFile.ExtractToDirectory(zipSource, dest);
                    // Environment configuration runs after every successful extraction, including
                    // each control module.
                    EnviromentConfig.ConfigEnviroment(Core.InstallStatus.eSuccess_Install_XT);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex);
                    MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            });
        }

        /// <summary>
        /// Builds the download service for the current product, subscribes it to progress and
        /// resets the total size to that service's size, the same setup done at the start of each
        /// Loaded branch.
        /// </summary>
        private HWInstallProcess.IProductPackageDownload CreatePackageDownloadService()
        {
            HWInstallProcess.IProductPackageDownload downloadService = null;
            if (_productId == Constant.XTProductID)
            {
                downloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetService(_userId,  _domainName);
                downloadService.DownloadEvent += DownloadService_DownloadEvent;
                _packageTotalSize = downloadService.ProductSize;
            }
            else
            {
                downloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetModelServerMgrService(_userId, _domainName );
                downloadService.DownloadEvent += DownloadService_DownloadEvent;
                _packageTotalSize = downloadService.ProductSize;


            }
            return downloadService;
        }

        /// <summary>
        /// The folder name is the product name plus the version: version 2.1 gives
        /// &lt;_updateDir&gt;\Revit Server DashboardV2.1 for the model server.
        /// </summary>
        private string GetInstallDir(string version)
        {
            string dir ="";
            if (_productId == Constant.XTProductID)
            {
                dir = Path.Combine(_updateDir, "协同大师V" + version);
            }
            else
            {
                dir = Path.Combine(_updateDir, "Revit Server DashboardV" + version);
            }
            // An existing folder of that name is deleted first, so extraction starts from an empty
            // destination.
            if (!Utils.CommonUtils.DeleteDirectory(dir))
            {
                System.Windows.MessageBox.Show(string.Format("路径 \"{0}\" 被占用，因为其中的文件夹或文件已在另一程序中打开，请关闭该文件夹或文件后重试升级。", dir), "升级失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }

            return dir;
        }

        private void DownloadService_DownloadEvent(long fileSize4HasDownloaded, string speed)
        {
            // Percentage of the combined total: 50,000,000 bytes of 200,000,000 gives 25. Events
            // can arrive off the UI thread, so the controls are updated through the dispatcher.
            int ratio = (int)((fileSize4HasDownloaded * 100) / _packageTotalSize);
            this.Dispatcher.BeginInvoke(new Action<int, string>((int paramRatio, string paramSpeed) =>
            {
                _progressBar.Value = paramRatio;
                _run_speed.Text = paramSpeed;

            }), ratio, speed);
        }
    }
}

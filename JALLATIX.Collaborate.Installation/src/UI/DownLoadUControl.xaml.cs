/*
 * Drives the download and install stage of the installer and reports the result through
 * InstallFinishedEvent. StartReleasePackage is the offline path: it copies the embedded
 * Collaborate.zip to the temp folder and installs only the client from it. StartDownLoad gets
 * download services, downloads the client and/or model server packages while reporting combined
 * progress, installs the client, then hands the model server packages to RvtServerInstallService.
 * That service reports back through InstallRvtServer_RvtServerInstallFinishedEvent, which turns
 * its result into an InstallStatus using _installXTClient. _packageTotalSize and _curDownloadSize
 * are shared between StartDownLoad and the progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JALLATIX.Collaborate.Installation.Core;
using JALLATIX.Collaborate.Installation.Utils;
using HWInstallProcess;
using HWInstallProcess.api.bean;
using HWRevitServerInstall.Core.constant;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// DownLoadUControl.xaml 的交互逻辑
    /// </summary>
    public partial class DownLoadUControl : UserControl
    {
        // 安装完成委托 参数分别为 安装完成状态 错误提示信息 错误日志路径 文件类型
        public event Action<InstallStatus, string,string, HWModelServerComponent> InstallFinishedEvent;

        /// <summary>
        /// Keeps the first package when the model server download returns several, so it stays
        /// referenced after the install is started.
        /// </summary>
        Tuple<int,SoftPublishVersionInfo,string> _xtRevitServerZipInfo;

        /// <summary>
        /// Byte total of the selected packages, set in StartDownLoad; shown in MB and used as the
        /// denominator of the progress percentage.
        /// </summary>
        private long _packageTotalSize;

        /// <summary>
        /// Set at the start of StartDownLoad and read when the model server install finishes, to
        /// choose between the XT and SR status values.
        /// </summary>
        private bool _installXTClient;

        /// <summary>
        /// Bytes from packages that have already finished downloading; added to the running count
        /// of the current package so the bar shows overall progress.
        /// </summary>
        private long _curDownloadSize;

        public DownLoadUControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 释放压缩包资源方式安装（离线版）
        /// </summary>
        /// <param name="installDir"></param>
        public async void StartReleasePackage(string installDir)
        {
            // The method is async void, so errors must be caught here; they are logged and shown
            // in a message box, and no finish event is raised for them.
            try
            {
                InstallInfo.Instance.InstallPath = installDir;

                _text_installing.Text = "正在检查安装包版本, 请稍后...";

                // _packageTotalSize is not assigned on this offline path, so this shows whatever
                // value the field already holds.
                _run_totalSize.Text = (_packageTotalSize/1024.0/1024.0).ToString("#0.0");

                // 释放安装包
                string zipPath =await ReleasePackage();

                _text_installing.Visibility = Visibility.Visible;
                _text_downloading.Visibility = Visibility.Collapsed;

                // If the extracted zip is missing, neither success nor failure is raised and the
                // view stays on the installing text.
                if (File.Exists(zipPath))
                {

                    AddinInstallService serviceInstall = new AddinInstallService();
                    _text_installing.Text = "正在安装协同大师客户端, 请稍后...";
                    if (!await serviceInstall.Install(installDir, zipPath))
                    {
                        this.InstallFinishedEvent.Invoke(InstallStatus.eFailed_Install_XT, "安装协同客户端失败!", "",
                            HWModelServerComponent.RevitServer);
                        return;
                    }
                    this.InstallFinishedEvent.Invoke(InstallStatus.eSuccess_Install_XT, "", "", HWModelServerComponent.RevitServer);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 释放压缩包到临时目录，返回包路径
        private async Task<string> ReleasePackage()
        {
            // Awaiting the extraction ensures _zippath is assigned on the worker thread before it
            // is read.
            await ExtractToDirectoryAsync();
            return _zippath;
        }

        /// <summary>
        /// Full path of the temp copy of the embedded package, written by ExtractToDirectoryAsync.
        /// </summary>
        private string _zippath { get; set; }

        private async Task<bool> ExtractToDirectoryAsync()
        {
            // The copy runs on a thread-pool thread so the UI stays responsive; any exception in
            // it surfaces through the await into StartReleasePackage's catch.
            return await Task.Run(() =>
            {
                // GetManifestResourceStream returns null when no resource has this name, which
                // makes the stream.Length read in ExtractZipStreamToTemp throw.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetPackageFullName()))
                {
                    _zippath = ExtractZipStreamToTemp(stream, @"Collaborate");
                }
                return true;
            });
        }

        private string GetPackageFullName()
        {
            // Manifest resource name of the package zip embedded in this assembly.
            return "JALLATIX.Collaborate.Installation.Package.Collaborate.zip";
        }

        /// <summary>
        /// 将压缩文件保存到临时目录
        /// </summary>
        /// <param name="stream">压缩包流</param>
        /// <param name="fileName">压缩包名称</param>
        /// <returns>压缩包路径</returns>
        private string ExtractZipStreamToTemp(Stream stream, string fileName)
        {
            // The whole resource is read into memory in one buffer sized to the stream length,
            // then written out.
            var zipStreamBuffer = new byte[stream.Length];
            stream.Read(zipStreamBuffer, 0, zipStreamBuffer.Length); //将压缩文件流读到Buffer中
            stream.Seek(0, SeekOrigin.Begin);
            // A GUID suffix gives each call its own file, e.g. "Collaborate_<guid>.zip" in the
            // user temp folder, so a repeat run does not overwrite an earlier copy.
            var newZipFileName = fileName + "_" + Guid.NewGuid() + ".zip";
            var newZIP = Path.Combine(Path.GetTempPath(), newZipFileName); //压缩文件流保存到临时文件夹
            FileStream zipFileStream = new FileStream(newZIP, FileMode.Create); //创建零时文件
            BinaryWriter binaryWriter = new BinaryWriter(zipFileStream);
            try
            {
                binaryWriter.Write(zipStreamBuffer);
            }
            finally
            {
                // The writer and the file stream are closed in finally so the temp file is
                // released even if the write throws.
                binaryWriter.Close();
                zipFileStream.Close();
            }

            return newZIP;
        }

        /// <summary>
        /// 下载并开始安装
        /// </summary>
        /// <param name="installXTClient"></param>
        /// <param name="installRevitServer"></param>
        /// <param name="installRevitModelServer"></param>
        /// <param name="installDir"></param>
        /// <param name="revitServerVersion"></param>
        /// <param name="revitServerStorageDir"></param>
        public async void StartDownLoad(bool installXTClient, bool installRevitServer,bool installRevitModelServer, string installDir, 
            int revitServerVersion,string revitServerStorageDir)
        {
            // Stored for InstallRvtServer_RvtServerInstallFinishedEvent, which runs after this
            // method has returned.
            _installXTClient = installXTClient;

            try
            {
                InstallInfo.Instance.InstallPath = installDir;

                _text_installing.Text = "正在检查安装包版本, 请稍后...";

                IProductPackageDownload xtClientDownloadService = null;
                IProductPackageDownload xtRevitMgrDownloadService;

                // Any failure while getting the services is logged and replaced by one generic
                // network error, which the outer catch shows to the user.
                try
                {
                    if (installXTClient)
                    {
                        xtClientDownloadService = XTPackageDownloadServerFactory.Instance.GetService("",
                            ServerInfoConfig.Instance.CommonServerDomain);
                        xtClientDownloadService.DownloadEvent += XtDownloadService_DownloadEvent;
                    }

                    // Both flags must be true to get the versioned model server package; otherwise
                    // the document admin package service is used. A model server service is always
                    // obtained, even when installRevitModelServer is false.
                    if (installRevitModelServer & installRevitServer)
                    {
                        // 取协同系统模型服务端下载资源服务
                        xtRevitMgrDownloadService =
                            XTPackageDownloadServerFactory.Instance.GetService(revitServerVersion,
                                "",
                                ServerInfoConfig.Instance.CommonServerDomain);
                        xtRevitMgrDownloadService.DownloadEvent += XtDownloadService_DownloadEvent;
                    }
                    else
                    {
                        // 取协同系统文档管理员资料下载资源服务（2016免安装模型服务端）
                        xtRevitMgrDownloadService = XTPackageDownloadServerFactory.Instance.GetModelServerMgrService(
                           "",
                            ServerInfoConfig.Instance.CommonServerDomain);
                        xtRevitMgrDownloadService.DownloadEvent += XtDownloadService_DownloadEvent;
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex);
                    throw new Exception("网络异常，请重新尝试.");
                }

                // Only selected packages count toward the total, e.g. a 50 MB client plus a 100 MB
                // model server gives 157286400 bytes, shown as "150.0".
                _packageTotalSize = (installXTClient ? xtClientDownloadService.ProductSize : 0) +
                                    (installRevitModelServer ? xtRevitMgrDownloadService.ProductSize : 0);

                _run_totalSize.Text = (_packageTotalSize / 1024.0 / 1024.0).ToString("#0.0");

                Tuple<int, SoftPublishVersionInfo, string> xtClientZipInfo = null;
                List<Tuple<int, SoftPublishVersionInfo, string>> xtRevitServerMgrZipInfo = null;

                if (installXTClient)
                {
                    // Only the first tuple of the client result is used: Item1 and Item2.version
                    // go to the install log, and Item3 is the zip path given to the installer.
                    xtClientZipInfo = (await xtClientDownloadService.DownloadPackage())[0];
                    // From here on, model server progress is offset by the client size. With 50 MB
                    // of 150 MB done and 50 MB of the model server received, the bar shows
                    // (50+50)*100/150 = 66.
                    _curDownloadSize = xtClientDownloadService.ProductSize;
                }

                // 下载安装包成功
                if (installRevitModelServer)
                {
                    xtRevitServerMgrZipInfo = await xtRevitMgrDownloadService.DownloadPackage();
                }

                // 安装客户端
                _text_installing.Visibility = Visibility.Visible;
                // Downloads are done at this point, so the status area switches from download
                // progress to install text.
                _text_downloading.Visibility = Visibility.Collapsed;

                // 正在安装协同系统...
                if (xtClientZipInfo != null)
                {
                    AddinInstallService serviceInstall = new AddinInstallService();
                    _text_installing.Text = "正在安装协同大师客户端, 请稍后...";
                    // The client is installed first; if that fails, the failure is reported and
                    // the model server install never starts.
                    if (await serviceInstall.Install(installDir, xtClientZipInfo.Item3))
                    {
                        ProductInstallLogFactory.Instance.WriteInstallClientLog(xtClientZipInfo.Item1, xtClientZipInfo.Item2.version);
                    }
                    else
                    {
                        this.InstallFinishedEvent.Invoke(InstallStatus.eFailed_Install_XT, "安装协同客户端失败!","",HWModelServerComponent.RevitServer);
                        return;
                    }
                }

                // The model server install is started without await, and its result arrives later
                // through InstallRvtServer_RvtServerInstallFinishedEvent rather than here.
                if (xtRevitServerMgrZipInfo != null)
                {
                    // 安装管理员资料服务器
                    _text_installing.Text = "正在安装协同大师Revit Server服务器, 请稍后...";
                    RvtServerInstallService serviceInstall = new RvtServerInstallService(_windowsFormsHost);
                    serviceInstall.InstallFinishedEvent += InstallRvtServer_RvtServerInstallFinishedEvent;
                    serviceInstall.InstallingEvent += this.InstallRvtServer_RvtServerInstallingEvent;

                    // 如果模型版本为2017及以上，会返回多个压缩包，需区分存储
                    if (xtRevitServerMgrZipInfo.Count > 1)
                    {
                        _xtRevitServerZipInfo = xtRevitServerMgrZipInfo[0];
                        // With several packages, the first three are passed in order; index 2 is
                        // also the argument that receives the single package in the other branch.
                        serviceInstall.Install(installDir,revitServerStorageDir, _xtRevitServerZipInfo, xtRevitServerMgrZipInfo[1], xtRevitServerMgrZipInfo[2]);
                    }
                    else
                    {
                        // A single package is passed in the last position with the two other
                        // package arguments null.
                        serviceInstall.Install(installDir, revitServerStorageDir,
                            null, null,
                            xtRevitServerMgrZipInfo[0]);
                    }
                }
                else
                {
                    // With no model server package, client success is reported at once, including
                    // when no client was installed either.
                    InstallFinishedEvent.Invoke(InstallStatus.eSuccess_Install_XT, "", "",
                        HWModelServerComponent.RevitServer);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 下载进程回调函数(提供下载总进度ratio)
        private void XtDownloadService_DownloadEvent(long fileSize4HasDownloaded, string speed)
        {
            // Percentage of all selected bytes, done in long arithmetic and truncated, e.g.
            // (20971520 + 52428800) * 100 / 157286400 = 46. A zero _packageTotalSize makes this
            // division throw.
            int ratio = (int)((fileSize4HasDownloaded + _curDownloadSize) * 100 / _packageTotalSize);

            // The download callback can arrive off the UI thread, so the control updates are
            // posted to the Dispatcher.
            this.Dispatcher.BeginInvoke(new Action<int, string>((paramRatio, paramSpeed) =>
            {
                _progressBar.Value = paramRatio;
                _run_speed.Text = speed;
            }), ratio, speed);
        }

        // 安装RvtServer完成委托
        private void InstallRvtServer_RvtServerInstallFinishedEvent(bool installSuccess, string tip, string logPath, HWModelServerComponent componentType)
        {
            InstallStatus status = InstallStatus.eUnkown;
            // With the client selected, success maps to eSuccess_Install_XT and failure to
            // eFailed_Install_XT. Without it, success maps to eSuccess_Install_SR and failure to
            // eFailed_Install_SR.
            if (installSuccess)
            {

                status = _installXTClient ? InstallStatus.eSuccess_Install_XT : InstallStatus.eSuccess_Install_SR;
            }
            else
            {
                status = _installXTClient ? InstallStatus.eFailed_Install_XT : InstallStatus.eFailed_Install_SR;
            }

            // tip, logPath and componentType are passed on unchanged, so the failure page gets the
            // model server's own log path and component.
            InstallFinishedEvent.Invoke(status,tip, logPath, componentType);
         }

        // 安装RvtServer进度回调委托
        private void InstallRvtServer_RvtServerInstallingEvent(string obj)
        {
            // Shows the progress text reported by the model server installer.
            _text_installing.Text = obj;
        }

        /// <summary>
        /// 下载进程回调函数(提供下载总进度ratio)
        /// </summary>
        /// <param name="ratio">总进度</param>
        /// <param name="speed">速度</param>
        private void Service_DownloadEvent(int ratio, string speed)
        {
            // Takes a ready percentage instead of a byte count, and posts it and the speed to the
            // UI thread the same way as XtDownloadService_DownloadEvent.
            this.Dispatcher.BeginInvoke(new Action<int, string>((paramRatio, paramSpeed) =>
            {
                _progressBar.Value = ratio;
                _run_speed.Text = speed;
            }), ratio, speed);
        }
    }
}

/*
 * Drives the install window's pages. The main page's install event hides that page and starts the
 * download with the user's choices. The download page's finished event then shows one of three
 * result pages, chosen by the status and by whether the client exe exists under
 * InstallInfo.InstallPath.
 */
using System.IO;
using System.Windows;
using JALLATIX.Collaborate.Installation.Core;
using JALLATIX.Collaborate.Installation.Utils;
using HWRevitServerInstall.Core.constant;

namespace JALLATIX.Collaborate.Installation
{
    /// <summary>
    /// The install window: choose, download and install, then the result; one page at a time.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            _uiMain.InstallEvent += _uiMain_InstallEvent;
            _uiDownLoad.InstallFinishedEvent += _uiDownLoad_InstallFinishedEvent;

            this.Loaded += (sender, e) =>
            {
                // The header gets the window only once it has loaded, so its drag, minimise and
                // close act on this window.
                _winHeader.SetMainWin(this);
                _winHeader.HeadTitle = "协同大师 V" + Constant.Instance.ClientVersion;
            };
        }

        private void _uiMain_InstallEvent()
        {
            _uiMain.Visibility = Visibility.Collapsed;
            _uiDownLoad.Visibility = Visibility.Visible;
            // The choices are read from the main page at the moment the event fires and are not
            // kept by this window.
            _uiDownLoad.StartDownLoad(_uiMain.BInstallXTClient, _uiMain.BInstallRevitServer, _uiMain.BInstallRevitModelServer,
                _uiMain.InstallDir, _uiMain.RevitServerVersion, _uiMain.RevitServerStorageDir);
        }

        private void _uiDownLoad_InstallFinishedEvent(InstallStatus status, string tip, string logPath, HWModelServerComponent component)
        {
            _uiDownLoad.Visibility = Visibility.Collapsed;
            // Only the two success statuses reach the finish page.
            if (status == InstallStatus.eSuccess_Install_XT || status == InstallStatus.eSuccess_Install_SR)
            {
                _uiFinish.Visibility = Visibility.Visible;
            }
            else if (status == InstallStatus.eFailed_Install_SR ||
                (status == InstallStatus.eFailed_Install_XT && File.Exists(InstallInfo.Instance.XTClientExePath)))
            {
                // The model server failed: alone (eFailed_Install_SR), or after the client was installed.
                _uiFailedSR.InitUI(status, component, logPath);
                _uiFailedSR.Visibility = Visibility.Visible;
            }
            else
            {
                // Every other status ends here, including eFailed_Install_XT when no client exe
                // was left at XTClientExePath.
                _uiFailedXT.Visibility = Visibility.Visible;
            }
        }
    }
}

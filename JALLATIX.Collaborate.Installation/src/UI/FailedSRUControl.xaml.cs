/*
 * Shows the result page when the model server part of the install fails. InitUI stores the status,
 * failed component and log path, and sets the headline, description and launch button to match.
 * Clicking the detail text opens a help window chosen by the stored component: the Windows
 * features window for a features failure, otherwise the model server failure window with a message
 * that depends on whether the client succeeded. The launch button ends the installer after
 * starting the client.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JALLATIX.Collaborate.Installation.Core;
using JALLATIX.Collaborate.Installation.Utils;
using HWRevitServerInstall.Core.constant;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// FailedSRUControl.xaml 的交互逻辑
    /// </summary>
    public partial class FailedSRUControl : UserControl
    {
        /// <summary>
        /// This and the next two fields are filled by InitUI; before that call they hold their
        /// defaults, and the detail link would use those.
        /// </summary>
        private InstallStatus _instalStatus;

        private HWModelServerComponent _componentType;

        private string _logPath = "";

        public FailedSRUControl()
        {
            InitializeComponent();
        }

        private void TextBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {

                // A Windows features failure opens the Windows features help. Any other component
                // opens the model server failure window.
                if (_componentType == HWModelServerComponent.WindowsFeatures)
                {
                    ComponentInstallFailedWindow window = new ComponentInstallFailedWindow(_logPath);
                    window.ShowDialog();
                }
                else
                {
                    // eFailed_Install_SR means nothing was installed; any other status means the
                    // client succeeded and only the model server failed.
                    string info = _instalStatus == InstallStatus.eFailed_Install_SR
                        ? "协同大师模型服务端安装失败。"
                        : "协同大师安装成功，协同大师模型服务端安装失败。";
                    RSInstallFailedWindow instalFailedWindow = new RSInstallFailedWindow(_logPath)
                    {
                        Desc = info
                    };
                    instalFailedWindow.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// 初始化模型服务端安装失败页面
        /// </summary>
        /// <param name="instalStatus"></param>
        /// <param name="componentType"></param>
        /// <param name="logPath"></param>
        public void InitUI(InstallStatus instalStatus, HWModelServerComponent componentType,string logPath)
        {
            _instalStatus = instalStatus;
            _componentType = componentType;
            _logPath = logPath;
            // The launch button is shown only when the status is not eFailed_Install_SR, i.e. when
            // the client was installed and can be started.
            if (instalStatus == InstallStatus.eFailed_Install_SR)
            {
                _textBlock_main.Text = "安装失败";

                _btn_experience.Visibility = Visibility.Collapsed;
            }
            else
            {
                _textBlock_main.Text = "安装完成";

                _btn_experience.Visibility = Visibility.Visible;
            }

            // Any component other than RevitServer is described as a Windows features failure.
            if (componentType == HWModelServerComponent.RevitServer)
            {
                _textBlock_desc.Text = "协同大师模型服务端安装失败";
            }
            else
            {
                _textBlock_desc.Text = "由于Windows特征安装失败，协同大师模型服务端未能安装";
            }
        }

        private void _btn_experience_Click(object sender, RoutedEventArgs e)
        {
            // Installer helper processes are ended before the client is started and this process
            // exits.
            CommonUtils.KillRevitInstallPro();

            Process process = new Process();
            process.StartInfo.FileName = InstallInfo.Instance.XTClientExePath;
            process.Start();
            // A brief pause after starting the client, then Environment.Exit ends the installer at
            // once, with no further WPF shutdown.
            Thread.Sleep(10);
            Environment.Exit(0);
        }
    }
}

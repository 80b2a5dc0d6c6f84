/*
 * Shows the final success page and its button that starts the installed programs and then ends the
 * installer. The constructor always shows the SaaS launch button and hides the standard button and
 * success text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using JALLATIX.Collaborate.Installation.Utils;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// FinishUControl.xaml 的交互逻辑
    /// </summary>
    public partial class FinishUControl : UserControl
    {
        public FinishUControl()
        {
            InitializeComponent();

            _btn_experience_ForSaaS.Visibility = Visibility.Visible;
            _btn_experience.Visibility = Visibility.Hidden;
            Succ_text.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 打开协同客户端和模型服务端
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _btn_experience_Click(object sender, RoutedEventArgs e)
        {
            CommonUtils.KillRevitInstallPro();

            // Each executable is started only if its file exists, so a missing model server does
            // not prevent the client from starting.
            if (File.Exists(InstallInfo.Instance.XTClientExePath))
            {
                Process clientProcess = new Process();
                clientProcess.StartInfo.FileName = InstallInfo.Instance.XTClientExePath;
                clientProcess.Start();
            }
            
            if (File.Exists(InstallInfo.Instance.XTModelServerExePath))
            {
                Process modelServerProcess = new Process();
                modelServerProcess.StartInfo.FileName = InstallInfo.Instance.XTModelServerExePath;
                modelServerProcess.Start();
            }

            // A brief pause after the launches, then the whole installer process exits with code
            // 0.
            Thread.Sleep(10);
            Environment.Exit(0);
        }
    }
}

/*
 * Shows the help window for a failed Windows features install. The constructor shows the OS full
 * name and picks a matching screenshot from _imageMap, falling back to the map's first entry when
 * nothing matches. Header, cancel and close handlers are only wired once the window has loaded.
 * The log link opens the log in Notepad, and both the text link and the apply button open the
 * Windows "Turn Windows features on or off" dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using JALLATIX.Collaborate.Installation.Themes;
using HWRevitServerInstall;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// ComponentInstallFailedWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ComponentInstallFailedWindow : Window
    {
        /// <summary>
        /// Log file path given by the caller; it is only checked for existence when the log link is
        /// clicked, so it may point to a file that is absent.
        /// </summary>
        private string _logPath;

        // 图片文件名映射
        private Dictionary<string, string> _imageMap = new Dictionary<string, string>
        {
            {"Windows 7 Ultimate","..\\Images\\WinSnapshot\\Windows 7 Ultimate.png"},
            {"Windows 10 Education","..\\Images\\WinSnapshot\\Windows 10 Education.png"},
            {"Windows 10 Enterprise Evaluation","..\\Images\\WinSnapshot\\Windows 10 Enterprise Evaluation.png"},
            {"Windows 10 Enterprise G","..\\Images\\WinSnapshot\\Windows 10 Enterprise G.png"},
            {"Windows 10 Enterprise","..\\Images\\WinSnapshot\\Windows 10 Enterprise.png"},
            {"Windows 10 Home China","..\\Images\\WinSnapshot\\Windows 10 Home China.png"},
            {"Windows 10 Home","..\\Images\\WinSnapshot\\Windows 10 Home.png"},
            {"Windows 10 Pro","..\\Images\\WinSnapshot\\Windows 10 Pro.png"}
        };

        public ComponentInstallFailedWindow(string logPath)
        {
            InitializeComponent();

            _logPath = logPath;

            // 获取操作系统版本全名
            string osFullName = HWRevitServerInstaller.GetOSFullName();
            _textBlock_system.Text = string.Format("系统版本: {0}",osFullName);

            // 设置图片
            string imagePath = "";
            foreach (var img in _imageMap)
            {
                // Matching ignores case, so "windows 10 pro" still finds the "Windows 10 Pro"
                // image.
                if (string.Equals(osFullName,img.Key, StringComparison.CurrentCultureIgnoreCase))
                {
                    imagePath = img.Value;
                    break;
                }
            }

            // An unlisted OS is logged and still gets an image rather than an empty Source.
            if (string.IsNullOrEmpty(imagePath))
            {
                Logger.Instance.Log(string.Format("找不到系统 \"{0}\" 的设置图标", osFullName));
                imagePath = _imageMap.First().Value;
            }

            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri(imagePath, UriKind.Relative);
            bi.EndInit();
            _image.Source = bi;

            // The header is given this window, its title is set to the client version (e.g. "(V" +
            // version + ")"), and the cancel and close handlers are attached, all inside Loaded.
            this.Loaded += (sender, e) =>
            {
                _winHeader.SetMainWin(this);
                _winHeader.HeadTitle = "(V" + Constant.Instance.ClientVersion+")";

            _btn_cancel.Click += (sender1,e1)=>
            {
                this.Close();
            };

            _winHeader.CloseEvent += () =>
            {
                this.Close();
            };
            };
        }

        private void _textBlock_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OpenOptionalFeatures();
        }

        private void _textBlock_log_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (File.Exists(_logPath))
            {
                // An existing log opens in Notepad and the method returns early; otherwise a
                // warning box is shown.
                Process.Start("notepad.exe", _logPath);
                return;
            }

            MessageBox.Show("日志文件不存在.","警告消息",MessageBoxButton.OK,MessageBoxImage.Warning);
        }

        private void _btn_apply_Click(object sender, RoutedEventArgs e)
        {
            this.OpenOptionalFeatures();
        }

        private void OpenOptionalFeatures()
        {
            // "/C" makes cmd.exe run OptionalFeatures and then end, and the hidden, windowless
            // start keeps the console from appearing.
            string command = string.Format(@"/C OptionalFeatures");
            ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd.exe", command);
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.CreateNoWindow = true;
            Process.Start(processStartInfo);
        }
    }
}

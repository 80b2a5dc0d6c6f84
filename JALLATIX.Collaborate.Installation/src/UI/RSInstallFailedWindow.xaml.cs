/*
 * Shows a Revit Server install failure with text set through Desc and a link that opens the given
 * log file in Notepad, or warns when that file does not exist.
 */
using System.IO;
using System.Windows;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// RSInstallFailedWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RSInstallFailedWindow : Window
    {
        /// <summary>
        /// Path given by the caller; its existence is only checked when the link is clicked.
        /// </summary>
        private string _logPath;

        public RSInstallFailedWindow(string logPath)
        {
            InitializeComponent();

            _logPath = logPath;

            // Header and button wiring waits for Loaded; both the cancel button and the header's
            // close event simply close the window.
            this.Loaded += (object sender, RoutedEventArgs e) => {
                _winHeader.SetMainWin(this);
                _winHeader.HeadTitle = "协同大师";

                _btn_cancel.Click += (object se, RoutedEventArgs ee) => {
                    this.Close();
                };

                _winHeader.CloseEvent += () => {
                    this.Close();
                };
            };
        }

        private void _textBlock_log_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if(File.Exists(_logPath))
            {
                System.Diagnostics.Process.Start("notepad.exe", _logPath);
            }
            else
            {
                MessageBox.Show($"日志文件不存在.", "警告消息",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        public string Desc
        {
            set
            {
                _textBlock.Text = value;
            }
            get
            {
                return _textBlock.Text ;
            }
        }
    }
}

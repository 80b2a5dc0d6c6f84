/*
 * Confirmation panel of the uninstall flow. Two check boxes choose what to remove. Clicking the OK
 * text block raises UnstalledEvent with both check states, and the cancel button raises
 * CancelEvent. The Checked and Unchecked handlers keep OK disabled while neither box is checked
 * and enable it as soon as either one is. The server box and its instructions start hidden, so a
 * host sets the starting states through InitUI before showing the panel. The help and tool links
 * start external actions and show any failure in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

using System.Diagnostics;
using JALLATIX.Collaborate.Installation.AutodeskUninstallZip;
using JALLATIX.Collaborate.Installation.Utils;


namespace JALLATIX.Collaborate.Installation.UnInstallation
{
    /// <summary>
    /// Interaction logic for ConfirmUControl.xaml
    /// </summary>
    public partial class ConfirmUControl : UserControl
    {
        public ConfirmUControl()
        {
            InitializeComponent();

            // The server option starts hidden, but its check state is still passed to
            // UnstalledEvent as the second argument.
            ServerUninstallInstructions.Visibility = Visibility.Hidden;
            _checkBox_xtServer.Visibility = Visibility.Hidden;

            _btn_cancel.Click += (sender, e) =>
            {
                if (CancelEvent != null)
                {
                    CancelEvent();
                }
            };

            // Passes the first box's state and then the server box's state, in that order. Reading
            // .Value expects both boxes to hold true or false, never null.
            _textBlock_ok.MouseUp += (sender, e) =>
            {
                //调用卸载操作
                UnstalledEvent(_checkBox_xt.IsChecked.Value,
                    _checkBox_xtServer.IsChecked.Value);
            };

            _checkBox_xt.Unchecked += _checkBox_xt_Unchecked;
            _checkBox_xt.Checked += _checkBox_Checked;

            _checkBox_xtServer.Unchecked += _checkBox_xtServer_Unchecked;
            _checkBox_xtServer.Checked += _checkBox_Checked;
        }

        //没有任何选择之后就不能选择
        public void InitUI(bool checkXT)
        {
            // InitUI(true) checks the first box and clears the server box, and InitUI(false) does
            // the reverse, so exactly one box is checked afterwards.
            _checkBox_xt.IsChecked = checkXT;
            _checkBox_xtServer.IsChecked = !checkXT;
        }

        public event Action CancelEvent;
        public event Action<bool, bool> UnstalledEvent;

        /// <summary>
        /// OK is disabled only when the other box is also unchecked. Together with the matching
        /// handler below, this keeps OK enabled exactly while at least one option is selected.
        /// </summary>
        private void _checkBox_xt_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_checkBox_xtServer.IsChecked.Value)
            {
                _textBlock_ok.IsEnabled = false;
            }
        }
        private void _checkBox_xtServer_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_checkBox_xt.IsChecked.Value)
            {
                _textBlock_ok.IsEnabled = false;
            }
        }

        /// <summary>
        /// Checked handler shared by both boxes: checking either one makes OK usable again.
        /// </summary>
        private void _checkBox_Checked(object sender, RoutedEventArgs e)
        {
            _textBlock_ok.IsEnabled = true;
        }

        /// <summary>
        /// Wired from XAML. Opens the help address with the system's default handler, and logs and
        /// shows any failure instead of letting it propagate.
        /// </summary>
        private void _textBlock_help_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string HelpPath = "http://bbs.example/forum.php?mod=viewthread&tid=2305&extra=";
                Process.Start(HelpPath);
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the external uninstall tool through its singleton. Errors are logged and shown,
        /// not rethrown.
        /// </summary>
        private void _textBlock_unprocess_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                AutodeskUninstallTool.Instance.StartAutodeskUninstallTool();
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }
    }
}

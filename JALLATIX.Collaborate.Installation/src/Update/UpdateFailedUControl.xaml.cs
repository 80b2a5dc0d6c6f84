/*
 * Failure panel of the update result window. Its button raises OKEvent, which UpdateFinishWindow
 * uses to close itself, and nothing happens when no handler is attached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace JALLATIX.Collaborate.Installation.Update
{
    /// <summary>
    /// UpdateFailedUControl.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateFailedUControl : UserControl
    {
        public UpdateFailedUControl()
        {
            InitializeComponent();
        }

        public event Action OKEvent;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OKEvent != null)
            {
                OKEvent();
            }
        }
    }
}

/*
 * Result window after an update. It hosts a success panel and a failure panel, shows exactly one
 * of them according to success, and closes when either panel's OK button raises OKEvent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace JALLATIX.Collaborate.Installation.Update
{
    /// <summary>
    /// UpdateFinishWindow.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateFinishWindow : Window
    {
        /// <summary>
        /// 更新结束窗口
        /// </summary>
        /// <param name="success">是否成功</param>
        public UpdateFinishWindow(bool success, bool isModelServer)
        {
            InitializeComponent();
            _successControl.OKEvent += Control_OKEvent;
            _failedControl.OKEvent += Control_OKEvent;
            _successControl.Visibility = success? Visibility.Visible : Visibility.Collapsed;

            // The success panel's client or server image is chosen even when the failure panel is
            // shown. It only becomes visible when success is true.
            _successControl.SetType(isModelServer); //设置成功弹窗类型

            _failedControl.Visibility = (!success)? Visibility.Visible : Visibility.Collapsed;
        }


        void Control_OKEvent()
        {
            Close();
        }
    }
}

/*
 * Success panel shown by UpdateFinishWindow. SetType picks which of its two images is visible, and
 * the button raises OKEvent so the hosting window can close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using JALLATIX.Collaborate.Installation.Utils;

namespace JALLATIX.Collaborate.Installation.Update
{
    /// <summary>
    /// UpdateSuccessUControl.xaml 的交互逻辑
    /// </summary>
    public partial class UpdateSuccessUControl : UserControl
    {
        public event Action OKEvent;

        /// <summary>
        /// 更新成功的弹窗
        /// </summary>
        public UpdateSuccessUControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 根实际是不是client客户端 进行显示
        /// </summary>
        /// <param name="isModelServer"></param>
        public void SetType(bool isModelServer)
        {
            // After this call exactly one image is visible: true shows the server image and false
            // shows the client image. Until SetType runs, both images keep the visibility set in
            // XAML.
            if (isModelServer)
            {
                _image_client.Visibility = Visibility.Collapsed;
                _image_server.Visibility = Visibility.Visible;
            }
            else
            {
                _image_client.Visibility = Visibility.Visible;
                _image_server.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Raises OKEvent only when a handler is attached, otherwise the click has no effect.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (OKEvent != null)
            {
                OKEvent();
            }
        }
    }
}

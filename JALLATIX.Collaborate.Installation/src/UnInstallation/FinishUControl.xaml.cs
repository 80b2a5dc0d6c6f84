/*
 * Final page of the uninstall flow. Clicking an image starts whatever its Tag string holds through
 * Process.Start, so the XAML decides each image's target, and any failure is shown in a message
 * box without logging.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using JALLATIX.Collaborate.Installation.Utils;
using JALLATIX.Collaborate.Installation.AutodeskUninstallZip;
using System.Diagnostics;

namespace JALLATIX.Collaborate.Installation.UnInstallation
{
    /// <summary>
    /// Interaction logic for FinishUControl.xaml
    /// </summary>
    public partial class FinishUControl : UserControl
    {
        public FinishUControl()
        {
            InitializeComponent();
        }

        private void Image_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // The handler reads e.Source, so it can sit on a container of several images, and
                // any source that is not an Image is ignored.
                if (e.Source is Image image)
                {
                    Process.Start(image.Tag as string);
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

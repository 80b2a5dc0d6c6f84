/*
 * WPF dialog loaded from its XAML: releasing the left mouse button over the help element passes a
 * forum address to Process.Start, and OK closes the window.
 */
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;

namespace JALLATIX.Collaborate.Installation.UI
{
    public partial class InstallCheckDriverWindow : Window
    {
        public InstallCheckDriverWindow()
        {
            // Loads the XAML markup, which creates the controls and connects them to the click
            // handlers below.
            InitializeComponent();
        }

        private void Help_MouseLeftButtonUp(object sender,MouseButtonEventArgs e)
        {
            Process.Start("http://bbs.vendor.example/forum.php?mod=viewthread&tid=9182&extra=");
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

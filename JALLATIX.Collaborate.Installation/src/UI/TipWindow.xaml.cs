using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// Says that the chosen Revit Server version is already installed here as Autodesk's own,
    /// which this installer doesn't take over.
    /// </summary>
    public partial class TipWindow : Window
    {
        public TipWindow(int revitServerVersion)
        {
            InitializeComponent();
            _textBlock_tip.Text = string.Format("本机已经安装了Autodesk原生的Revit Server {0}，协同大师无法使用该版本安装模型服务端，请选择其他版本。", revitServerVersion);
        }

        private void _textBlock_help_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(Constant.URL_REVIT_SERVER_HELP);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void _btn_ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

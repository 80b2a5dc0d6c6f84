/*
 * Drives the uninstall wizard through three panels, swapping the background brush at each step.
 * The panels are an intro panel, a confirmation panel that reports which products to remove, and a
 * finish panel. The confirmation handler removes add-ins, updates the saved install configuration
 * and deletes the desktop and Start menu shortcuts for each chosen product, then shows the finish
 * panel.
 */
using JALLATIX.Collaborate.Installation.UnInstallation;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace JALLATIX.Collaborate.Installation
{
    /// <summary>
    /// MainUnInsWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainUnInsWindow : Window
    {
        private int _productId = -1;
        /// <summary>
        /// The header and confirmation panel are set up in Loaded; the confirmation panel receives
        /// true only for the client product ID 11.
        /// </summary>
        public MainUnInsWindow(int productId)
        {
            InitializeComponent();
            _productId = productId;
            _uiMain.CancelEvent += () => { Close(); };
            _uiMain.ApplyEvent += _uiMain_ApplyEvent;

            this.Loaded += (sender, e) =>
            {
                _winHeader.SetMainWin(this);
                _winHeader.HeadTitle = "协同大师 卸载";
                _uiConfirm.InitUI(productId == Constant.XTProductID);
            };
            this.Background = Utils.CommonUtils.GetBrushResourceFromApp("uninstall_1");
        }

        /// <summary>
        /// Runs when the intro panel is accepted; because the confirmation events are subscribed
        /// here, uninstall can only start after this step.
        /// </summary>
        private void _uiMain_ApplyEvent()
        {
            this.Background = Utils.CommonUtils.GetBrushResourceFromApp("uninstall_2");
            _uiMain.Visibility = Visibility.Collapsed;
            _uiConfirm.Visibility = Visibility.Visible;
            _uiConfirm.CancelEvent += () => { Close(); };
            _uiConfirm.UnstalledEvent += _uiConfirm_UnstalledEvent;
        }

        /// <summary>
        /// Each flag is handled on its own, so both products can be removed in one pass; shortcut
        /// files that are missing are skipped rather than treated as errors.
        /// </summary>
        private void _uiConfirm_UnstalledEvent(bool uninstallXT, bool uninstallXTServer)
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string programs = Utils.CommonUtils.GetStartMenuDir();
                if (uninstallXT)
                {

                    Utils.CommonUtils.ClearAddin(false);
                    Utils.CommonUtils.HandleInstallXml(Constant.XTProductInstallConfig);
                    string link = Path.Combine(desktopPath, "协同大师.lnk");
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                    }
                    link = Path.Combine(programs, "协同大师.lnk");
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                    }
                    link = Path.Combine(programs, "卸载.lnk");
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                    }
                }
                if (uninstallXTServer)
                {
                    Utils.CommonUtils.HandleInstallXml(Constant.XTModelServerProductInstallConfig);
                    string link = Path.Combine(desktopPath, "协同大师模型服务端.lnk");
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                    }
                    link = Path.Combine(programs, "协同大师模型服务端.lnk");
                    if (File.Exists(link))
                    {
                        File.Delete(link);
                    }
                }

                // Reached only when every step above succeeded; after an exception the
                // confirmation panel stays visible, and the error is logged and shown.
                this.Background = Utils.CommonUtils.GetBrushResourceFromApp("uninstall_3");
                _uiConfirm.Visibility = Visibility.Collapsed;
                _uiFinish.Visibility = Visibility.Visible;
            }
            catch(Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

    }
}

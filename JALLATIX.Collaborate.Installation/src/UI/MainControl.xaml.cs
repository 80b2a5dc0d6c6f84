/*
 * Collects the user's install choices for the client and the model server, checks them, and on
 * success raises InstallEvent so the host can read the choices back through the public properties.
 * On load it fills the Revit Server version list from the SupportRevitVersion values and marks the
 * versions already present on the machine. It keeps those installed versions in a dictionary that
 * CheckData later consults for storage-path conflicts. Changing the selected version rewrites the
 * storage folder box, which both the folder picker and CheckData read. The install button disables
 * the whole control while the asynchronous checks run and re-enables it before deciding whether to
 * raise the event.
 */
using JALLATIX.Collaborate.Installation.Utils;
using HWRevitServerInstall;
using HWRevitServerInstall.Core.bean;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// MainControl.xaml 的交互逻辑
    /// </summary>
    public partial class MainControl : UserControl
    {
        /// <summary>
        /// Raised by the install button only after CheckData returns true; it carries no arguments,
        /// so a handler reads the choices from the B* properties, InstallDir, RevitServerStorageDir
        /// and RevitServerVersion.
        /// </summary>
        public event Action InstallEvent;

        /// <summary>
        /// Installed Revit Server versions keyed by version number, filled once in the Loaded
        /// handler and null until then; its keys are matched against
        /// SupportRevitVersionModel.RevitServerVersion.
        /// </summary>
        private Dictionary<int, RevitServerInstallInfo> _rvtServerInstallInfo;

        public MainControl()
        {
            InitializeComponent();

            _checkBox_installServer.IsChecked = false;
            // Default install folder; InstallDir later trims a trailing separator from whatever
            // this box holds.
            _textBox_installDir.Text = @"C:\蓝石\";

            // The version list is filled in the Loaded handler, which awaits the installed-version
            // lookup.
            this.Loaded += MainControl_Loaded;
            // The explanatory message appears every time the server box becomes checked, not when
            // it is unchecked.
            _checkBox_installServer.Checked += _checkBox_installServer_Checked;

            // The change-storage link stays hidden until the selection handler finds a version
            // that can still be installed.
            _textBlock_selStorageDir.Visibility = Visibility.Hidden;


            // Only the SaaS variant of the panel is shown; its install button is the one the
            // agreement checkbox enables and disables.
            ForDeploy.Visibility = Visibility.Hidden;
            ForSaaS.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds the version list, merges in what is already installed, binds it and selects the
        /// first entry; any failure is logged and shown in a message box.
        /// </summary>
        private async void MainControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _run_clientVersion.Text = "V" + Constant.Instance.ClientVersion;
                _run_modelSrvVersion.Text = "V" + Constant.Instance.ModelSrvVersion;

                List<SupportRevitVersionModel> supports = new List<SupportRevitVersionModel>();

                // eUnkown is skipped so it never appears as a choice.
                foreach (SupportRevitVersion sRv in typeof(SupportRevitVersion).GetEnumValues())
                {
                    if (sRv == SupportRevitVersion.eUnkown)
                    {
                        continue;
                    }
                    supports.Add(new SupportRevitVersionModel(sRv));
                }

                // Sorted ascending, so supports.First() below selects the lowest version number.
                supports = supports.OrderBy(o => o.RevitServerVersion).ToList();
                _rvtServerInstallInfo = await HWRevitServer.GetInstallInfosAsync(false);
                if(_rvtServerInstallInfo != null)
                {
                    // For each supported version that appears among the installed ones, CanInstall
                    // becomes false and the installed native flag and model path are copied; these
                    // drive the selection handler and the branches in CheckData.
                    foreach (SupportRevitVersionModel rvtServerInfo in supports)
                    {
                        foreach (KeyValuePair<int, RevitServerInstallInfo> kvp
                            in _rvtServerInstallInfo )
                        {
                            if (kvp.Key == rvtServerInfo.RevitServerVersion)
                            {
                                rvtServerInfo.CanInstall = false;
                                rvtServerInfo.Native = kvp.Value.native;
                                rvtServerInfo.ModelPath = kvp.Value.modelPath;
                                break;
                            }
                        }
                    }
                }

                _combox_rvtServer.ItemsSource = supports;
                // Subscribed before the first SelectedItem is set, so the initial selection runs
                // the handler too: it fills the storage box and offers the change link.
                _combox_rvtServer.SelectionChanged += _combox_rvtServer_SelectionChanged;
                _combox_rvtServer.SelectedItem = supports.First();
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the agreement page with the system's default handler; a failure to start it is
        /// logged and shown.
        /// </summary>
        private void _textBlock_hwxy_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.vendor.example/relevant/user_agreement");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same as the agreement link above, for the second agreement page.
        /// </summary>
        private void _textBlock_autoxy_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.vendor.example/relevant/user_agreement_autodesk");
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a model storage folder, starting from the current one; a pick is
        /// accepted only if it contains no CJK ideographs and is not the desktop, and both tests
        /// run, so both warnings can appear for one pick.
        /// </summary>
        private void _textBlock_selStorageDir_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.SelectedPath = _textBox_storageDir.Text;
            folderBrowserDialog.Description = "请选择存储位置路径:";
            System.Windows.Forms.DialogResult dr = folderBrowserDialog.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                string selePath = folderBrowserDialog.SelectedPath;
                bool bchsPath = true;
                if (Regex.IsMatch(selePath,"[\u4e00-\u9fa5]"))
                {
                    bchsPath = false;
                    MessageBox.Show($"模型存储路径不支持中文字符!", "警告消息",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (CommonUtils.CheckDesktopPath(selePath))
                {
                    bchsPath = false;
                    MessageBox.Show($"模型存储路径不能设置成桌面!", "警告消息",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                if (bchsPath)
                {
                    _textBox_storageDir.Text = selePath;
                    // The low-disk tip follows CheckDriveSize on the first character, the drive
                    // letter: a pick of D:\Models tests drive D.
                    _textBlock_tip.Visibility = CommonUtils.CheckDriveSize(selePath[0]) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Lets the user pick the install folder, starting from the current one.
        /// </summary>
        private void _textBlock_selInstallDir_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = true;
            folderBrowserDialog.SelectedPath = _textBox_installDir.Text;
            folderBrowserDialog.Description = "请选择安装位置路径:";
            System.Windows.Forms.DialogResult dr = folderBrowserDialog.ShowDialog();
            if (dr == System.Windows.Forms.DialogResult.OK)
            {
                string seleDir = folderBrowserDialog.SelectedPath;
                // A drive root has no parent, so a pick of D:\ becomes D:\ plus a fixed subfolder
                // name instead of the bare root.
                if(new System.IO.DirectoryInfo(seleDir).Parent == null)
                {
                    seleDir = System.IO.Path.Combine(seleDir, "蓝石");
                }

                // A desktop path is refused and the box keeps its previous value.
                if (CommonUtils.CheckDesktopPath(seleDir))
                {
                    MessageBox.Show($"安装路径不能设置成桌面!", "警告消息",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    seleDir = _textBox_installDir.Text;
                }

                _textBox_installDir.Text = seleDir;
            }
        }

        /// <summary>
        /// Requires the agreement box, then runs CheckData with the loading indicator shown; the
        /// control is re-enabled and the indicator hidden whether or not the checks pass, and
        /// InstallEvent is raised only on success.
        /// </summary>
        private async void _btn_install_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;

            // IsChecked is a nullable bool, so != true treats both false and null as not agreed.
            if (_checkBox_agreeInstall.IsChecked != true)
            {
                MessageBox.Show(
                   $"请先同意 蓝石软件使用协议  Autodesk产品及服务协议，再进行安装",
                              "协同大师-警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.IsEnabled = true;
                return;
            }

            _textBlock_ins.Visibility = Visibility.Collapsed;
            _stack_loading.Visibility = Visibility.Visible;

            bool breturn = await CheckData();

            this.IsEnabled = true;

            _textBlock_ins.Visibility = Visibility.Visible;
            _stack_loading.Visibility = Visibility.Collapsed;
            if (!breturn)
            {
                return;
            }

            this.InstallEvent();
        }

        /// <summary>
        /// Validates the choices in a fixed order and stops at the first failure, usually with a
        /// warning and focus moved to the related control; true means the install may start. The
        /// server checks run only when the server box is checked.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckData()
        {
            // At least one of the client and server boxes must be checked.
            if (!(bool)_checkBox_installXTClient.IsChecked)
            {
                if (!(bool)_checkBox_installServer.IsChecked)
                {
                    MessageBox.Show("请选择需要安装的协同大师产品.", "警告消息",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    _checkBox_installXTClient.Focus();
                    return false;
                }
            }

            if (string.IsNullOrWhiteSpace(_textBox_installDir.Text))
            {
                MessageBox.Show("协同大师安装目录不能为空.", "警告消息",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                _textBlock_selInstallDir.Focus();
                return false;
            }
            if ((bool)_checkBox_installServer.IsChecked)
            {
                SupportRevitVersionModel supVesion = _combox_rvtServer.SelectedItem as SupportRevitVersionModel;
                // With no selected item the check fails without any message.
                if(supVesion == null)
                {
                    return false;
                }

                // A model whose version is -1 counts as no version chosen.
                if (supVesion.RevitServerVersion == -1)
                {
                    MessageBox.Show("请选择安装Revit Server的版本.", "警告消息",
                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                    _combox_rvtServer.Focus();
                    return false;
                }

                // DirectoryInfo.Parent is null for a drive root, so "D:\" is refused as a storage
                // folder. An empty path is not read here; the empty-path check below refuses it
                // where the version can be installed.
                if (!string.IsNullOrWhiteSpace(RevitServerStorageDir) && new System.IO.DirectoryInfo(RevitServerStorageDir).Parent == null)
                {
                    MessageBox.Show("模型存储路径不能是根目录，请更改存储位置后继续安装。",
                                    "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _textBox_storageDir.Focus();

                    return false;
                }

                if (!HWRevitServerInstaller.IsRightOS2InstallRevitServer())
                {
                    MessageBox.Show($"模型服务端支持Windows7，Windows10和Windows Server 2012以及以上版本。",
                                    "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                    _combox_rvtServer.Focus();

                    return false;
                }

                // A version not yet installed goes through the storage and system checks; an
                // installed native version opens TipWindow and stops; an installed non-native
                // version skips both and only meets the administrator check.
                if (supVesion.CanInstall)
                {
                    // One trailing backslash is trimmed on both sides so the prefix test below
                    // compares bare folder paths.
                    string curretServerStorageDir = RevitServerStorageDir.EndsWith(@"\") ? 
                        RevitServerStorageDir.Substring(0,RevitServerStorageDir.Length-1) : RevitServerStorageDir;

                    foreach (KeyValuePair<int, RevitServerInstallInfo> kvp
                            in _rvtServerInstallInfo)
                    {
                        string modelPathTemp = kvp.Value.modelPath;
                        if (!string.IsNullOrEmpty(modelPathTemp))
                        {
                            string modelPathT = modelPathTemp.EndsWith(@"\") ? 
                                modelPathTemp.Substring(0, modelPathTemp.Length - 1) : modelPathTemp;
                            // The test uses the parent of each installed model path: with an
                            // installed path D:\Data\Revit Server 2019\ the parent is D:\Data, so
                            // a new storage folder D:\Data\Revit Server 2020 starts with it and is
                            // refused.
                            modelPathT = System.IO.Path.GetDirectoryName(modelPathT);
                            if(curretServerStorageDir.StartsWith(modelPathT,StringComparison.CurrentCultureIgnoreCase))
                            {
                                MessageBox.Show($"检测到当前服务端版本模型存储路径与其他服务端版本模型存储路径发生冲突，请更改存储位置后继续安装。",
                                "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return false;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(_textBox_storageDir.Text))
                    {
                        MessageBox.Show("协同大师服务端数据存储目录不能为空.", "警告消息", 
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        _textBlock_selStorageDir.Focus();
                        return false;
                    }

                    // Only the drive letter is passed to CheckDriveSize; the message quotes
                    // Constant.MinRevitServerStorageSize as the limit in GB.
                    if (!CommonUtils.CheckDriveSize(_textBox_storageDir.Text[0]))
                    {
                        MessageBox.Show($"磁盘空间小于{Constant.MinRevitServerStorageSize}G，请选择其他磁盘安装。", 
                                        "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                        _textBlock_selStorageDir.Focus();
                        return false;
                    }

                    if (CommonUtils.CheckDesktopPath(_textBox_storageDir.Text))
                    {
                        MessageBox.Show($"存储路径不能设置成桌面，请选择其他路径安装。", 
                                        "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                        _textBlock_selStorageDir.Focus();
                        return false;
                    }

                    // With a pending reboot the user may restart now; either way the check fails
                    // and nothing is installed.
                    if (HWRevitServerInstaller.HaveWindowsUpdates2WaitReboot())
                    {
                        var result = MessageBox.Show($"当前正在等待重新启动操作系统。\r\n必须先重新启动系统" +
                            $"才能继续安装。\r\n\r\n是否要重新启动？", "警告消息",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning,MessageBoxResult.Yes);
                        if(result == MessageBoxResult.Yes)
                        {
                            CommonUtils.Restart();
                        }

                        return false;
                    }
                    // Missing Windows features uncheck and disable the server box, so the server
                    // option cannot be chosen again in this session of the control.
                    if(!await HWRevitServerInstaller.HaveWindowsFeatures2RunRevitServer())
                    {
                        _checkBox_installServer.IsChecked = false;
                        _checkBox_installServer.IsEnabled = false;
                        MessageBox.Show($"Windows系统缺乏IIS等必要组件，无法安装协同大师模型服务端。\r\n" +
                            $"请使用具备完整版Windows系统的计算机作为模型服务器。", "警告消息",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
                else if(supVesion.Native)
                {
                    TipWindow tw = new TipWindow(supVesion.RevitServerVersion);
                    tw.ShowDialog();
                    return false;
                }


                // Administrator rights are needed for every server install, whichever branch above
                // was taken.
                if (!IsAdministrator())
                {
                    MessageBox.Show($"当前windows登录用户 \"{Environment.UserName}\" " +
                        $"不是管理员, 请切换登录管理员用户后再尝试安装Revit Server.",
                                   "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            return true;
        }


        public bool BInstallXTClient
        {
            get { return (bool)_checkBox_installXTClient.IsChecked; }
        }

        /// <summary>
        /// True whenever the server box is checked, even for an already installed version;
        /// BInstallRevitServer tells whether Revit Server itself still needs installing.
        /// </summary>
        public bool BInstallRevitModelServer
        {
            get
            {
                return (bool)_checkBox_installServer.IsChecked;
            }
        }

        /// <summary>
        /// True only when a version is selected and it was not found among the installed versions.
        /// </summary>
        public bool BInstallRevitServer
        {
            get
            {
                SupportRevitVersionModel supVesion = _combox_rvtServer.SelectedItem as SupportRevitVersionModel;
                if(supVesion == null)
                {
                    return false;
                }
                return supVesion.CanInstall;
            }
        }

        /// <summary>
        /// Raw box text with any trailing separator kept; CheckData trims it itself before
        /// comparing.
        /// </summary>
        public string RevitServerStorageDir
        {
            get
            {
                return _textBox_storageDir.Text;
            }
        }

        /// <summary>
        /// Removes one trailing separator, then, if the last part is "Revit Server N" for the
        /// selected version N, swaps it for the underscore form: C:\X\Revit Server 2020\ becomes
        /// C:\X\Revit_Server_2020.
        /// </summary>
        public string InstallDir
        {
            get
            {
                string insdir = _textBox_installDir.Text;
                if (insdir.EndsWith($"{System.IO.Path.DirectorySeparatorChar}"))
                {
                    insdir = insdir.Substring(0, insdir.Length - 1);
                }
                if(insdir.EndsWith(
                    $"Revit Server {RevitServerVersion}",StringComparison.CurrentCultureIgnoreCase))
                {
                    insdir = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(insdir),
                        $"Revit_Server_{RevitServerVersion}"
                        );
                }
                return insdir;
            }
        }

        /// <summary>
        /// -1 when nothing is selected; the selection handler and InstallDir put this number into
        /// folder names.
        /// </summary>
        public int RevitServerVersion
        {
            get
            {
                SupportRevitVersionModel supVesion = _combox_rvtServer.SelectedItem as SupportRevitVersionModel;
                if(supVesion == null)
                {
                    return -1;
                }
                return supVesion.RevitServerVersion;
            }
        }

        /// <summary>
        /// 检查当前用户是否管理员
        /// </summary>
        private bool IsAdministrator()
        {
            System.Security.Principal.WindowsIdentity identity =
                System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal =
                new System.Security.Principal.WindowsPrincipal(identity);
            // Tests the current process identity, so under UAC an unelevated process of an
            // administrator account reports false.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Refreshes the storage box for the newly selected version and shows the change link only
        /// for versions that can still be installed.
        /// </summary>
        private void _combox_rvtServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                SupportRevitVersionModel supVesion = _combox_rvtServer.SelectedItem as SupportRevitVersionModel;
                if(supVesion == null)
                {
                    return;
                }
                // A version with no recorded model path gets the default data folder for its
                // number, but only when the box is empty.
                if ( string.IsNullOrEmpty(supVesion.ModelPath))
                {
                    if (string.IsNullOrEmpty(_textBox_storageDir.Text))
                    {
                        string path = $@"C:\ProgramData\HWModelServer\Data\Revit Server {RevitServerVersion}\";
                        _textBox_storageDir.Text = path;
                        _textBlock_tip.Visibility = CommonUtils.CheckDriveSize(path[0]) ? Visibility.Collapsed : Visibility.Visible;
                    }

                    // A box still holding the default path of another four-digit version, with or
                    // without the trailing backslash, follows the new version: ...Revit Server
                    // 2019\ becomes ...Revit Server 2020\ on switching to 2020, while a folder the
                    // user chose is left alone.
                    if(Regex.IsMatch(_textBox_storageDir.Text, @"^C:\\ProgramData\\HWModelServer\\Data\\Revit Server \d\d\d\d\\?$"))
                    {
                        _textBox_storageDir.Text = $@"C:\ProgramData\HWModelServer\Data\Revit Server {RevitServerVersion}\";
                    }            
                }
                else
                {
                    // An installed version shows the parent of its model path, the same parent
                    // folder CheckData compares new storage folders against.
                    string modelPathTemp = supVesion.ModelPath;
                    string modelPath = modelPathTemp;
                    if (modelPath.EndsWith($"{System.IO.Path.DirectorySeparatorChar}"))
                    {
                        modelPath = modelPath.Substring(0, modelPath.Length - 1);
                    }
                    _textBox_storageDir.Text = System.IO.Path.GetDirectoryName(modelPath);
                }

                _textBlock_selStorageDir.Visibility = supVesion.CanInstall ? Visibility.Visible : Visibility.Hidden;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The tooltip opens on click and closes when the mouse leaves, instead of following hover.
        /// </summary>
        private void _textBlock_sm_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_toolTip.IsOpen)
                _toolTip.IsOpen = true;
        }

        private void _textBlock_sm_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_toolTip.IsOpen)
                _toolTip.IsOpen = false;
        }

        /// <summary>
        /// Only the SaaS install button follows the agreement box.
        /// </summary>
        private void _checkBox_agreeInstall_Checked(object sender, RoutedEventArgs e)
        {
            _btn_install_ForSaaS.IsEnabled = true;
        }

        private void _checkBox_agreeInstall_Unchecked(object sender, RoutedEventArgs e)
        {
            _btn_install_ForSaaS.IsEnabled = false;
        }

        private void _checkBox_installServer_Checked(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("服务端为同步中心文件的存储端。同一个局域网团队只需一台电脑安装即可。\r\n" +
                "正式项目服务端建议安装在一台专用服务器电脑上。\r\n" +
                "如果您当前测试软件功能，安装在本机即可。\r\n" +
                "支持Windows7，Windows10和Windows Server 2012以及以上版本。", "提示消息",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}

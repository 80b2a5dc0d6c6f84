/*
 * Serves as the installer's entry point. It resolves dependent assemblies from embedded resources,
 * then picks a mode from the command line. With no arguments it reads the latest versions from the
 * server, stops Revit-related processes, copies project data and opens the install window once the
 * preconditions pass. With arguments it expects a command, the current install folder and a
 * product ID. It then runs either the uninstall wizard or, given a user ID and domain as well, the
 * update window followed by a result window.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Windows;
using JALLATIX.Collaborate.Installation.UI;
using System.IO.Compression;
using JALLATIX.Collaborate.Installation.Core;
using System.Net;
using System.Threading;
using JALLATIX.Collaborate.Installation.Utils;
using JALLATIX.Collaborate.Installation.Update;
using JALLATIX.Collaborate.Installation.UnInstallation;

namespace JALLATIX.Collaborate.Installation
{
    class Program
    {
        /// <summary>
        /// Prefix of the embedded resource names: a dependency Foo is loaded from the resource
        /// JALLATIX.Collaborate.Installation.Dll.Foo.dll.
        /// </summary>
        private const string DllNameSpace = "JALLATIX.Collaborate.Installation.Dll.";

        /// <summary>
        /// Only logs; it does not keep the process from terminating.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                Logger.Instance.Error(ex);
            }
        }


        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            var partInfos = args.Name.Split(',');
            var dllName = partInfos[0];
            if (partInfos.Length > 1)
            {
                var culture = Array.Find(partInfos, p => p.Trim().StartsWith("Culture=", StringComparison.OrdinalIgnoreCase)) ?? "";
                // Satellite resource assemblies for a specific culture are declined, so lookup
                // falls back to neutral resources. A .resources name without a Culture part is
                // declined too, because the empty string does not end in neutral.
                if (dllName.EndsWith(".resources", StringComparison.CurrentCultureIgnoreCase) && !culture.EndsWith("neutral", StringComparison.CurrentCultureIgnoreCase))
                {
                    return null;
                }
            }

            return LoadAssemblyFromResource(dllName + ".dll");
        }

        private static Assembly LoadAssemblyFromResource(string dllName)
        {
            string name = DllNameSpace + dllName;
            System.Diagnostics.Trace.WriteLine("动态加载 : ", dllName);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream != null)
                {
                    // The whole embedded DLL is read into memory and loaded from the bytes, so the
                    // assembly has no file location on disk.
                    byte[] ba = new byte[stream.Length];
                    stream.Read(ba, 0, (int)stream.Length);
                    return Assembly.Load(ba);
                }
                else
                {
                    Logger.Instance.Log(String.Format("动态加载资源失败, 找不到源文件. {0}", dllName));
                    return null;
                }
            }
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Registered first, so any type loaded later from an embedded DLL can be resolved.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // When the configured proxy is not usable, web requests are made with no default
                // proxy.
                if (ServerInfoConfig.Instance.IEProxyAvailable == false)
                {
                    WebRequest.DefaultWebProxy = null;
                }

                if (args.Length == 0)
                {
                    // Fills the version strings of Constant.Instance; on failure the user has
                    // already seen a network error, and the installer exits.
                    if (GetVersion() == false)
                    {
                        return;
                    }
                    CommonUtils.KillRevitInstallPro();
                    //kill revit进程后判断是否有存在XT的项目数据(相对磁盘是C盘) 
                    if (!string.IsNullOrEmpty(CopyJSON.GetProjectDataPath()))
                    {
                        CopyJSON.CopyUserData(CopyJSON.GetProjectDataPath());
                    }

                    if (CheckInstallConditional("安装"))
                    {
                        MainWindow mainWindow = new MainWindow();
                        mainWindow.ShowDialog();
                    }
                    return;
                }
                // The arguments are positional: command, current install folder and product ID,
                // plus user ID and domain for update. A missing or non-numeric value throws and
                // lands in the outer catch.
                string type = args[0].Trim();         //指令类型
                string curDir = args[1].Trim();       //卸载路径
                int productId = int.Parse(args[2].Trim());   //产品ID

                Logger.Instance.Log($"type : {type}, curDir : {curDir}, productId : {productId}");

                if (type.Equals("uninstall", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (CheckInstallConditional("卸载"))
                    {
                        try
                        {
                            // Renaming the folder away and back tests whether anything holds it
                            // open; DirectoryInfo.MoveTo updates dirInfo to the new path, so the
                            // second move restores the original name. The first free suffix is
                            // used: Folder1, or Folder2 if Folder1 exists.
                            DirectoryInfo dirInfo = new DirectoryInfo(curDir);
                            int i = 1;
                            string destDir = Path.Combine(dirInfo.Parent.FullName, dirInfo.Name + i);
                            while (Directory.Exists(destDir))
                            {
                                destDir = Path.Combine(dirInfo.Parent.FullName, dirInfo.Name + (++i));
                            }
                            // Explorer windows showing the folder are closed, with a short pause
                            // before the move.
                            CommonUtils.CloseOpenedFolder("CabinetWClass", dirInfo.Name);
                            Thread.Sleep(100);
                            dirInfo.MoveTo(destDir);
                            dirInfo.MoveTo(curDir);
                        }
                        catch(Exception ex)
                        {
                            Logger.Instance.Error(ex);
                            // A folder that is in use stops the uninstall before the wizard opens.
                            MessageBox.Show(String.Format("目录 \"{0}\" 被占用， 因为其中的文件夹或文件已在另一程序中打开，请关闭该文件夹或文件，然后重试。", curDir),
                                "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        MainUnInsWindow mainUninsWindow = new MainUnInsWindow(productId);
                        mainUninsWindow.ShowDialog();
                    }
                }
                else if (type.Equals("update", StringComparison.CurrentCultureIgnoreCase))
                {
                    var userId = args[3];
                    string domainName = args[4];
                    // CopyUserData runs on the current folder before the update window opens.
                    CopyJSON.CopyUserData(curDir);
                    Logger.Instance.Log($"userId : {userId}, domainName: {domainName}");
                    MainUpdateWindow mainUpdateWin = new MainUpdateWindow(productId, curDir, userId, domainName);
                    mainUpdateWin.ShowDialog();
                    // Read after the update window has closed; the second flag tells the result
                    // window whether the model server was the product updated.
                    UpdateFinishWindow ufw = new UpdateFinishWindow(mainUpdateWin.InstallSuccess, productId == Constant.XTModelServerProductID);
                    ufw.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// Queries both download services with an empty user ID against the common domain, only to
        /// read their version strings.
        /// </summary>
        static bool GetVersion()
        {
            try
            {
                HWInstallProcess.IProductPackageDownload clientDownloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetService("", 
                    ServerInfoConfig.Instance.CommonServerDomain);

                HWInstallProcess.IProductPackageDownload modelServerMgrDownloadService = HWInstallProcess.XTPackageDownloadServerFactory.Instance.GetModelServerMgrService("",
                       ServerInfoConfig.Instance.CommonServerDomain);

                Constant.Instance.ClientVersion = clientDownloadService.Version;
                Constant.Instance.ModelSrvVersion = modelServerMgrDownloadService.Version;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show("网络异常!", "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

        }

        /// <summary>
        /// 检查协同端有没有在运行
        /// </summary>
        /// <returns></returns>
        static bool CheckInstallConditional(string context)
        {
            if (!System.Environment.Is64BitOperatingSystem)
            {
                MessageBox.Show("该程序只支持64位操作系统!", "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (Utils.CommonUtils.IsRunCollaborateApp())
            {
                MessageBox.Show(string.Format("协同端正在运行, 请关闭协同端再进行{0}!", context),
                    "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (Utils.CommonUtils.IsRunCollaborateModelServerApp())
            {
                MessageBox.Show(string.Format("协同模型服务器正在运行, 请关闭协同模型服务器再进行{0}!", context),
                    "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (Utils.CommonUtils.IsRunRevit())
            {
                MessageBox.Show(string.Format("revit正在运行, 请关闭revit再进行{0}!", context),
                   "警告消息", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }


            return true;
        }
    }

    /// <summary>
    /// Entry point for callers that load this assembly directly: it registers the embedded assembly
    /// resolver and runs environment configuration with the install-success status, showing any
    /// error.
    /// </summary>
    public class ExportInterface
    {
        /// <summary>
        /// 静默升级
        /// </summary>
        /// <param name="param"></param>
        public static void Update(params object[] param)
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += Program.CurrentDomain_AssemblyResolve;
                EnviromentConfig.ConfigEnviroment(InstallStatus.eSuccess_Install_XT);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                MessageBox.Show(ex.Message, "错误消息", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

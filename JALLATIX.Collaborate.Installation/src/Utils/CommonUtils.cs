/*
 * Static helpers for the installer. They check for running processes, read brushes from the
 * application resources, test free disk space, stop processes started by the installer, and create
 * desktop, Start menu and uninstall shortcuts. They also write and remove add-in manifest files,
 * keep an install configuration's current and leftover install folders in step, restart the
 * machine and close windows by class and title. Folder removal goes through DeleteDirectory, and
 * both HandleInstallXml overloads record any folder it fails to delete in OldInstallDir so that a
 * later run retries it. Several methods depend on paths supplied by Constant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media;
using System.Xml;

using Microsoft.Win32;

using Brush = System.Windows.Media.Brush;

namespace JALLATIX.Collaborate.Installation.Utils
{
    static class CommonUtils
    {
        /// <summary>
        /// Message and command values that CloseOpenedFolder passes to SendMessage to ask a window
        /// to close, as if its close command had been chosen.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x112;
        public const int SC_CLOSE = 0xF060;
        /// <summary>
        /// FindWindow returns the handle of a matching top-level window, or 0 when none matches.
        /// The handle is declared here as int.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "FindWindow")] // 通过窗体名和窗体类活动Windows窗体
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")] // 发送消息
        public static extern int SendMessage(int hWnd, uint Msg, int wParam, int lParam);
        /// <summary>
        /// Returns true when at least one process runs under the client executable's name.
        /// GetProcessesByName expects the name without ".exe", which is why
        /// GetFileNameWithoutExtension is applied.
        /// </summary>
        public static bool IsRunCollaborateApp()
        {
            Process[] processArr = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("JALLATIX.Collaborate.ClientApp.exe"));
            if (processArr.Length > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Same check as above, for the model server executable.
        /// </summary>
        public static bool IsRunCollaborateModelServerApp()
        {
            Process[] processArr = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("JALLATIX.Collaborate.ModelServerApp.exe"));
            if (processArr.Length > 0)
                return true;
            return false;
        }


        /// <summary>
        /// Looks up processes by the fixed name without an extension, and any count above zero
        /// counts as running.
        /// </summary>
        public static bool IsRunRevit()
        {
            Process[] processArr = System.Diagnostics.Process.GetProcessesByName("revit"); //revit进程名
            if (processArr.Length > 0)
                return true;
            else
                return false; 
        }
        /// <summary>
        /// Loads a fresh ResourceDictionary from App.xaml on every call and casts the entry stored
        /// under key. A missing key gives null, and an entry that is not a Brush throws
        /// InvalidCastException.
        /// </summary>
        public static Brush GetBrushResourceFromApp(string key)
        {
            var myResourceDictionary = new ResourceDictionary
            {
                Source =
                    new Uri("pack://application:,,,/App.xaml", UriKind.Absolute)
            };
            var brush = (Brush)myResourceDictionary[key];
            return brush;
        }




        /// <summary>
        /// 检测指定盘符大小
        /// </summary>
        /// <param name="driveName"></param>
        /// <returns>指定盘符剩余空间不少于最小存储大小,返回true,否则返回 false</returns>
        public static bool CheckDriveSize(char driveName)
        {
            // Only fixed drives are examined. The first drive whose root name starts with the
            // given letter, ignoring case, decides the result, and if none matches the method
            // returns false.
            var name = driveName.ToString();
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (DriveInfo item in drives)
            {
                // The threshold is MinRevitServerStorageSize in gigabytes. For example, a minimum
                // of 50 requires at least 50 * 1024^3 = 53,687,091,200 free bytes.
                if (item.DriveType == DriveType.Fixed
                    && item.Name.StartsWith(name, StringComparison.CurrentCultureIgnoreCase))
                {
                    //剩余空间
                    return item.TotalFreeSpace >= Constant.MinRevitServerStorageSize * 1024d * 1024d * 1024d;
                }
            }
            return false;
        }

        /// <summary>
        /// 杀死所有和Revit安装有关的进程
        /// </summary>
        public static void KillRevitInstallPro()
        {
            // Kills every process tree started by this process, then kills running processes named
            // "setup" whose version info matches two fixed substrings. Any exception ends the
            // remaining steps and is only logged.
            try
            {
                //当前安装进程Id
                int processId = Process.GetCurrentProcess().Id;
                Logger.Instance.Log(string.Format("当前安装程序ID :  {0}", processId));

                // WMI query for the direct children of this process. KillProcessAndChildren
                // handles every deeper level.
                WqlObjectQuery query = new WqlObjectQuery("Select * From Win32_Process Where ParentProcessID=" + processId);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query); //实例化查询对象
                ManagementObjectCollection processList = searcher.Get(); //获取WMI下的查询结果集
                Logger.Instance.Log(processList.Count.ToString());
                //遍历结果级
                foreach (ManagementObject item in processList)
                {
                    // Each direct child is passed on with its whole subtree, so grandchildren are
                    // reached even though the query above returns only one level.
                    KillProcessAndChildren(Convert.ToInt32(item["ProcessID"])); //根据当前对象的ProcessID查询其子进程
                }

                {
                    //这些是 补丁安装包已经运行了
                    //杀死这些进程
                    var setups = Process.GetProcessesByName("setup");
                    foreach (var p in setups)
                    {
                        // Reading MainModule of another process can throw, and such an exception
                        // lands in the outer catch, skipping the rest of the list.
                        var path = p.MainModule.FileName;
                        if (File.Exists(path))
                        {
                            var verFile = FileVersionInfo.GetVersionInfo(path);
                            // Both version strings must be present and contain the fixed
                            // substrings, compared ignoring case. Any other "setup" process is
                            // left running.
                            if (verFile.CompanyName != null
                                && verFile.FileDescription != null
                                && verFile.CompanyName.IndexOf("Autodesk", StringComparison.CurrentCultureIgnoreCase) >= 0
                                && verFile.FileDescription.IndexOf("Autodesk component", StringComparison.CurrentCultureIgnoreCase) >= 0)
                            {
                                Logger.Instance.Log(string.Format("Kill 进程: {0}", path));
                                p.Kill();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
            }

        }

        /// <summary>
        /// Recurses into each child before killing pid itself, so the deepest processes die first.
        /// A kill that fails, for example because the process has already exited, is logged and
        /// does not stop its siblings, but a failing WMI query propagates to the caller.
        /// </summary>
        private static void KillProcessAndChildren(int pid)
        {
            Logger.Instance.Log(pid.ToString());
            WqlObjectQuery query = new WqlObjectQuery("Select * From Win32_Process Where ParentProcessID=" + pid);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query); //实例化查询对象
            ManagementObjectCollection processList = searcher.Get(); //获取WMI下的查询结果集
            //遍历结果级
            foreach (ManagementObject item in processList)
            {
                KillProcessAndChildren(Convert.ToInt32(item["ProcessID"])); //根据当前对象的ProcessID查询其子进程
            }
            try
            {
                var p = Process.GetProcessById(pid);
                System.Diagnostics.Trace.WriteLine(string.Format("pid: {0} processName: {1}", pid, p.ProcessName));
                p.Kill();
            }
            catch (Exception e)
            {
                Logger.Instance.Error(e);
            }
        }


        /// <summary>
        /// Writes a .lnk file through the Windows Script Host COM object, first deleting any file
        /// already at lnkFullPath. Arguments are set only when non-empty, and the icon only when
        /// given and existing. The working directory is always the uninstall/update folder from
        /// Constant, and WindowStyle 1 opens a normal window.
        /// </summary>
        public static void CreateShortCut(string targetPath, string lnkFullPath, string iconFullPath,
            string arguments)
        {
            if (File.Exists(lnkFullPath))
            {
                File.Delete(lnkFullPath);
            }

            var shell = new IWshRuntimeLibrary.WshShell();
            var shortCut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkFullPath);
            shortCut.TargetPath = targetPath;
            if (!string.IsNullOrEmpty(arguments))
            {
                shortCut.Arguments = arguments;
            }
            if (!string.IsNullOrEmpty(iconFullPath) && File.Exists(iconFullPath))
            {
                shortCut.IconLocation = iconFullPath;
            }

            shortCut.WorkingDirectory = Constant.Instance.UnInstallUpdateExePath;
            shortCut.WindowStyle = 1;
            shortCut.Save();
        }

        /// <summary>
        /// Substring test: returns true when the desktop path occurs anywhere in path_name,
        /// compared with case sensitivity.
        /// </summary>
        public static bool CheckDesktopPath(string path_name)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);                  //获取桌面路径
            if (path_name.Contains(@path))                                                                  // 判断是否为桌面路径
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 删除文件夹目录
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns> 
        public static bool DeleteDirectory(string dirPath)
        {
            // Returns true when the folder does not exist or was removed, and false only when an
            // exception occurred, which is logged.
            DirectoryInfo directory = new DirectoryInfo(dirPath);
            if (directory.Exists)
            {
                try
                {
                    // Renames the folder to a free sibling name before deleting it, by appending a
                    // counter. For C:\App it tries C:\App1, then C:\App2 and so on, and moves the
                    // folder to the first name not in use.
                    var i = 1;
                    var dirName = Path.Combine(directory.Parent.FullName,
                       directory.Name + i);
                    //要求命名不冲突
                    while (Directory.Exists(dirName))
                    {
                        dirName = Path.Combine(directory.Parent.FullName,
                            directory.Name + (++i));
                    }

                    directory.MoveTo(dirName);

                    if (Directory.Exists(dirName))
                    {
                        Directory.Delete(dirName, true);
                    }

                    // Also removes dirPath if a folder exists there again after the move.
                    if (Directory.Exists(dirPath))
                    {
                        Directory.Delete(dirPath, true);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the same shortcut file name to the desktop and to the product's Start menu
        /// folder, with no icon and no arguments.
        /// </summary>
        public static void CreateShortCutToMenuAndDeskTop(string exePath, string lnkFileName)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                lnkFileName);
            CommonUtils.CreateShortCut(exePath, path, "", "");

            path = Path.Combine(GetStartMenuDir(), lnkFileName);
            CommonUtils.CreateShortCut(exePath, path, "", "");
        }

        /// <summary>
        /// Returns the product's subfolder under the Programs special folder and creates it when it
        /// is missing, so callers can write shortcuts into it straight away.
        /// </summary>
        public static string GetStartMenuDir()
        {
            // C:\ProgramData\Microsoft\Windows\Start Menu\Programs
            var menuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "示例公司\\协同大师");

            if (!Directory.Exists(menuDir))
            {
                Directory.CreateDirectory(menuDir);
            }

            return menuDir;
        }


        /// <summary>
        /// 拷贝Add资源文件
        /// </summary>
        public static void CreateAddin(string assPath, int revitVersion)
        {
            // Writes one manifest per host version into AddinDir\<version>. For example,
            // revitVersion 2020 gives a subfolder named 2020, and an earlier manifest there is
            // overwritten.
            var savedir = Path.Combine(Constant.Instance.AddinDir, revitVersion.ToString());
            if (!Directory.Exists(savedir))
            {
                Directory.CreateDirectory(savedir);
            }
            var s = System.Reflection.Assembly.GetExecutingAssembly().
                GetManifestResourceStream("JALLATIX.Collaborate.Installation.@JALLATIX.Revit.Collaborate.addin");
            XmlDocument doc = new XmlDocument();
            doc.Load(s);
            // The template is an embedded resource. Only the text of its first Assembly element is
            // replaced, so the saved manifest points at assPath.
            doc.SelectSingleNode("//Assembly").InnerText = assPath;
            //还要把路径放进去

            var savedPath = Path.Combine(savedir, "@JALLATIX.Revit.Collaborate.addin");
            doc.Save(savedPath);
        }
        /// <summary>
        /// 移除所有addin
        /// </summary>
        public static void ClearAddin(bool deleteInstallDir = true)
        {
            // Searches every subfolder of the add-ins root for the fixed manifest file name, and
            // does nothing when the root does not exist.
            if (Directory.Exists(Constant.RevitAddinsPath))
            {
                ClearAddin(Directory.GetFiles(Constant.RevitAddinsPath,
                "@JALLATIX.Revit.Collaborate.addin",
                SearchOption.AllDirectories).ToList(), deleteInstallDir);
            }
        }

        /// <summary>
        /// 清理Addin,同时可以清理当前addin所在的文件夹
        /// </summary>
        /// <param name="existAddins"></param>
        private static void ClearAddin(List<string> existAddins, bool deleteInstallDir)
        {
            // Each manifest is handled on its own, and a failure is logged and shown before the
            // loop moves on. With deleteInstallDir, the folder holding the assembly named in the
            // manifest is deleted recursively first. For example, an Assembly value of
            // C:\X\bin\a.dll removes C:\X\bin.
            if (existAddins.Count > 0)
            {
                foreach (var item in existAddins)
                {
                    try
                    {
                        if (deleteInstallDir)
                        {
                            //寻找addin路径，并且找到其父路径，然后删除父路径
                            var assDir = GetAssDir(item);
                            var installDir = Path.GetDirectoryName(assDir);
                            if (Directory.Exists(installDir))
                            {
                                Directory.Delete(installDir, true);
                            }
                        }
                        // The manifest file is deleted last. When the folder deletion above
                        // throws, the manifest stays in place.
                        File.Delete(item);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Error(ex);
                        MessageBox.Show(ex.Message, "错误消息",
                           MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
            }
        }
        //获取ass路径
        private static string GetAssDir(string addinPath)
        {
            // Returns the raw text of the first Assembly element, the same element that
            // CreateAddin fills in.
            XmlDocument doc = new XmlDocument();
            doc.Load(addinPath);
            var assVal = doc.SelectSingleNode("//Assembly").InnerText;
            return assVal;
        }



        /// <summary>
        /// 处理install配置文件
        /// </summary>
        /// <param name="xmlName"></param>
        public static void HandleInstallXml(string xmlName)
        {
            // Uninstall-side bookkeeping. Retries deleting every leftover folder and drops those
            // that succeed, then deletes the last install folder and queues it in OldInstallDir if
            // that fails. Finally clears the install folder and time and saves. Unlike the other
            // overload, errors from loading or saving are not caught here.
            var installConfig = Path.Combine(Constant.Instance.InstallConfigPath, xmlName);
            var config = InstallConfig.Load(installConfig);

            //先去处理旧的安装路径
            for (int i = 0; i < config.OldInstallDir.Count;)
            {
                // The index advances only when the item stays, because RemoveAt shifts the next
                // item into slot i. For example, with [A, B] and A deleted, B moves to index 0 and
                // is checked next.
                var dir = config.OldInstallDir[i];
                if (DeleteDirectory(dir))
                {
                    config.OldInstallDir.RemoveAt(i);
                    continue;
                }
                i++;
            }

            //处理上次安装路径
            var lastInstallDir = config.InstallDirectory;
            if (!string.IsNullOrEmpty(lastInstallDir) && !DeleteDirectory(lastInstallDir))
            {
                //删除失败
                config.OldInstallDir.Add(config.InstallDirectory);
            }
            //设置为空
            config.InstallDirectory = "";
            // DateTime.MinValue marks that no install is recorded.
            config.InstallTime = DateTime.MinValue;
            config.Save(installConfig);
        }

        /// <summary>
        /// Install-side bookkeeping. Works like the other overload, except that the folder now
        /// being installed into is never deleted, only dropped from the leftover list. It is then
        /// stored as the install folder with the current time. Any error is logged and swallowed.
        /// </summary>
        public static void HandleInstallXml(string xmlName, string curInstallDir)
        {
            try
            {
                var installConfig = Path.Combine(Constant.Instance.InstallConfigPath, xmlName);
                var config = InstallConfig.Load(installConfig);

                //先去处理旧的安装路径
                for (int i = 0; i < config.OldInstallDir.Count;)
                {
                    var dir = config.OldInstallDir[i];
                    //如果是当前的文件夹,或者删除成功，则删除
                    if (EqualDirectory(dir, curInstallDir) || DeleteDirectory(dir))
                    {
                        config.OldInstallDir.RemoveAt(i);
                        continue;
                    }
                    i++;
                }

                //处理上次安装路径
                if (!string.IsNullOrEmpty(config.InstallDirectory)
                && !EqualDirectory(config.InstallDirectory, curInstallDir)
                && !DeleteDirectory(config.InstallDirectory))
                {
                    //删除失败
                    config.OldInstallDir.Add(config.InstallDirectory);
                }
                config.InstallDirectory = curInstallDir;
                config.InstallTime = DateTime.Now;
                config.Save(installConfig);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Compares two paths after giving both a trailing separator and ignoring case, so C:\App
        /// and c:\app\ are equal. Null on either side is never equal, and no other normalization is
        /// done.
        /// </summary>
        static bool EqualDirectory(string dir1, string dir2)
        {
            if (dir1 == null || dir2 == null)
                return false;
            string separator = Path.DirectorySeparatorChar.ToString();
            if (!dir1.EndsWith(separator))
            {
                dir1 += separator;
            }

            if (!dir2.EndsWith(separator))
            {
                dir2 += separator;
            }
            return dir1.Equals(dir2, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Moves the installer executable from the product folder into the shared uninstall/update
        /// folder, replacing an older copy there. It then points an uninstall shortcut at that
        /// copy, in the product folder and, when requested, in the Start menu.
        /// </summary>
        public static void CreateUninstallLnk(string productDir, int productId, string unInstallLnkName, bool createMenuUninstall)
        {
            //创建快捷方式，到程序安装路径
            var lnkFullPath = Path.Combine(productDir, unInstallLnkName);
            var iconFullPath = Path.Combine(productDir, "icon\\uninstall.ico");
            var oldTargetPath = Path.Combine(productDir,
                "JALLATIX.Collaborate.Installation.exe");

            var targetPath = Path.Combine(Constant.Instance.UnInstallUpdateExePath,
                "JALLATIX.Collaborate.Installation.exe");
            // If the older copy cannot be deleted, the error is logged and that file is kept,
            // because the move below runs only when the target is absent.
            if (File.Exists(targetPath))
            {
                try
                {
                    File.Delete(targetPath);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(e);
                }
            }
            if (!File.Exists(targetPath))
            {
                // File.Move throws when the product folder no longer holds the executable, and
                // that exception is not caught here.
                File.Move(oldTargetPath, targetPath);
            }
            //pid 产品名称 产品id 安装路径
            var arguments = string.Format(" \"{0}\" \"{1}\" \"{2}\"",
                "uninstall", productDir, productId);
            // For productDir C:\P and productId 3, the arguments are ` "uninstall" "C:\P" "3"`: a
            // leading space, then each value quoted.
            CreateShortCut(targetPath, lnkFullPath, iconFullPath,
                    arguments);
            if (createMenuUninstall)
            {
                lnkFullPath = Path.Combine(GetStartMenuDir(), unInstallLnkName);
                CreateShortCut(targetPath, lnkFullPath, iconFullPath,
                    arguments);
            }
        }


        /// <summary>
        /// Starts a hidden cmd.exe with redirected input and writes a shutdown command that
        /// restarts the computer after one second. The method returns without waiting.
        /// </summary>
        public static void Restart()
        {
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            p.StandardInput.WriteLine("shutdown -r -t 1");
        }

        /// <summary>
        /// 处理flash无法清空的问题
        /// </summary>
        public static void CloseOpenedFolder(string win_name, string doc_name)
        {
            // Finds a top-level window by class name and title and sends it the close system
            // command. When no window matches, FindWindow gives 0 and nothing is sent.
            int h = FindWindow(win_name, doc_name); // 获取程序进程
            if (h > 0)
                SendMessage(h, WM_SYSCOMMAND, SC_CLOSE, 0); // 直接关闭
        }
    }
}

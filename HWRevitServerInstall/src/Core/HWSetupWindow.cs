using HWRevitServerInstall.Core.util;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace HWRevitServerInstall.Core
{
    /// <summary>
    /// Finds the Revit Server setup window and embeds it into the installer's WindowsFormsHost.
    /// </summary>
    class HWSetupWindow
    {
        /// <summary>
        /// Setup.ini beside setup.exe names the setup window's title, e.g. "Autodesk Revit Server 2019".
        /// </summary>
        private const string setupINISection = "SETUP";
        private const string setupINITitleKey = "TITLE";

        /// <summary>
        /// How long ShowMessageBoxAndAutoClose leaves its message box open (ms).
        /// </summary>
        private const int messageBoxAutoCloseMilliseconds = 3000;

        public static string GetRevitServerSetupMainWinTitleInSetupINI(string setupExePath)
        {
            StringBuilder title = new StringBuilder(255);
            string setupINIPath = Path.Combine(Path.GetDirectoryName(setupExePath), "Setup.ini");
            HWWin32API.GetPrivateProfileString(setupINISection, setupINITitleKey, "", title, 255, setupINIPath);
            return title.ToString().Trim();
        }

        /// <summary>
        /// The top-level setup window, or IntPtr.Zero. An embedded one is a child and is not found.
        /// </summary>
        public static IntPtr GetRevitServerSetupWinPtr(string windowClass, string title)
        {
            return HWWin32API.FindWindow(windowClass, title);
        }

        /// <summary>
        /// Waits for the next page of the setup to come up as a new top-level window.
        /// </summary>
        public static IntPtr DetectNativeRevitServerSetupWndh(string windowClass, string title, int seconds)
        {
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            IntPtr ptr;
            while ((ptr = GetRevitServerSetupWinPtr(windowClass, title)) == IntPtr.Zero)
            {
                if (DateTime.Now > deadline)
                {
                    throw new Exception("红瓦模型服务器安装过程发生异常：等待revit server安装窗口【" + title + "】超时，请关闭安装程序，重新运行安装程序，尝试重新安装。");
                }
                Thread.Sleep(100);
            }
            return ptr;
        }

        /// <summary>
        /// Puts the panel into the host and the setup window, without its caption, into the panel.
        /// </summary>
        public static void EmbedWindow(WindowsFormsHost host, Panel panel, IntPtr hwnd)
        {
            if (host.Child != panel)
            {
                panel.Dock = DockStyle.Fill;
                host.Child = panel;
            }
            HWWin32API.SetParent(hwnd, panel.Handle);
            int style = HWWin32API.GetWindowLong(hwnd, HWWin32API.GWL_STYLE);
            style = (style & ~HWWin32API.WS_CAPTION & ~HWWin32API.WS_THICKFRAME) | HWWin32API.WS_CHILD;
            HWWin32API.SetWindowLong(hwnd, HWWin32API.GWL_STYLE, style);
            HWWin32API.MoveWindow(hwnd, 0, 0, panel.ClientSize.Width, panel.ClientSize.Height, true);
        }

        public static bool IsInstallButtonEnabled(IntPtr panelHandle, string windowClass, string title)
        {
            IntPtr button = HWSetupMessenger.FindSetupControl(panelHandle, windowClass, title, HWSetupMessenger.buttonClass, HWSetupMessenger.installButtonCaption);
            return button != IntPtr.Zero && HWWin32API.IsWindowEnabled(button);
        }

        /// <summary>
        /// A message box that closes itself after a few seconds, to pace the steps while the setup's
        /// pages change.
        /// </summary>
        public static void ShowMessageBoxAndAutoClose(WindowsFormsHost host, string text, string caption)
        {
            Task.Run(() =>
            {
                Thread.Sleep(messageBoxAutoCloseMilliseconds);
                IntPtr box = HWWin32API.FindWindow("#32770", caption);
                if (box != IntPtr.Zero)
                {
                    HWWin32API.SendMessage(box, HWWin32API.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
            });
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(host), text, caption);
        }
    }
}

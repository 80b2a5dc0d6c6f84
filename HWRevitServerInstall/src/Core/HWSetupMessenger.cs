/*
 * Drives an embedded setup window by sending Win32 messages to its controls: it clicks buttons,
 * sets check boxes and writes text into edit boxes. Every public step finds its control through
 * FindControl, which walks the windows below a handle, matches class and, when given, caption, and
 * picks the index-th match. Steps that take a panel handle first look up the setup window directly
 * below the panel by class and title. The role and data store steps take a page handle instead,
 * which GetRoleSelectWindowHandle or GetDataStoreSettingWindowHandle must supply first. A control
 * that isn't found comes back as IntPtr.Zero.
 */
using HWRevitServerInstall.Core.bean;
using HWRevitServerInstall.Core.util;
using System;
using System.Collections.Generic;
using System.Text;

namespace HWRevitServerInstall.Core
{
    /// <summary>
    /// Clicks and types in the setup window embedded in the panel. Each control is found by its
    /// window class and caption below the handle it is given.
    /// </summary>
    class HWSetupMessenger
    {
        /// <summary>
        /// HWSetupWindow.IsInstallButtonEnabled uses this too, so both find the Install button the
        /// same way.
        /// </summary>
        internal const string buttonClass = "Button";
        private const string editClass = "Edit";
        /// <summary>
        /// Captions are compared exactly as GetWindowText returns them, so the "&amp;" mnemonic
        /// marker is part of the match.
        /// </summary>
        internal const string installButtonCaption = "&Install";
        /// <summary>
        /// Because there is no "&amp;", this matches only a control captioned plainly "Install",
        /// not the "&amp;Install" button.
        /// </summary>
        private const string installListItemCaption = "Install";
        private const string iAcceptCaption = "I &Accept";
        private const string nextCaption = "&Next";
        private const string unfoldSettingCaption = "Click to open or close configuration";
        private const string hostRoleCaption = "Host";
        private const string acceleratorRoleCaption = "Accelerator";
        private const string adminRoleCaption = "Admin";

        /// <summary>
        /// On the data store page the model cache box comes first, then the model store box.
        /// </summary>
        private const int modelCacheEditIndex = 0;
        private const int modelStoreEditIndex = 1;

        public static void SendClickMessageOnInstallListBoxWin(IntPtr panelHandle, string windowClass, string title)
        {
            Click(FindSetupControl(panelHandle, windowClass, title, buttonClass, installListItemCaption));
        }

        public static void SendClickMessageOnIAcceptButtion(IntPtr panelHandle, string windowClass, string title)
        {
            Click(FindSetupControl(panelHandle, windowClass, title, buttonClass, iAcceptCaption));
        }

        public static void SendClickMessageOnNextStepButtionAfterIAccept(IntPtr panelHandle, string windowClass, string title)
        {
            Click(FindSetupControl(panelHandle, windowClass, title, buttonClass, nextCaption));
        }

        public static void SendInstallPathSettingMessage(IntPtr panelHandle, string installPath, string windowClass, string title)
        {
            // A null caption matches any edit box, and index 0 takes the first one in enumeration
            // order, which the data store comment says is the install path box.
            SetText(FindSetupControl(panelHandle, windowClass, title, editClass, null), installPath);
        }

        public static void SendUnfoldSettingWindowMessage(IntPtr panelHandle, string windowClass, string title)
        {
            Click(FindSetupControl(panelHandle, windowClass, title, buttonClass, unfoldSettingCaption));
        }

        /// <summary>
        /// The page that holds the role check boxes.
        /// </summary>
        public static IntPtr GetRoleSelectWindowHandle(IntPtr panelHandle, string windowClass, string title)
        {
            // The Host check box's parent is the role page, and the three role setters search only
            // below that handle.
            return HWWin32API.GetParent(FindSetupControl(panelHandle, windowClass, title, buttonClass, hostRoleCaption));
        }

        public static void SendSelectInstallHostRoleMessage(IntPtr roleWindowHandle, HashSet<RevitServerRole> roles)
        {
            // The box is set to match the set, so a role missing from roles is unchecked, not left
            // as it was.
            Check(FindControl(roleWindowHandle, buttonClass, hostRoleCaption), roles.Contains(RevitServerRole.Host));
        }

        public static void SendSelectInstallAcceleratorRoleMessage(IntPtr roleWindowHandle, HashSet<RevitServerRole> roles)
        {
            Check(FindControl(roleWindowHandle, buttonClass, acceleratorRoleCaption), roles.Contains(RevitServerRole.Accelerator));
        }

        public static void SendSelectInstallAdminRoleMessage(IntPtr roleWindowHandle, HashSet<RevitServerRole> roles)
        {
            Check(FindControl(roleWindowHandle, buttonClass, adminRoleCaption), roles.Contains(RevitServerRole.Admin));
        }

        /// <summary>
        /// The page that holds the model cache and model store boxes. In the whole setup window the
        /// install path box comes first, so the model cache box is the second box.
        /// </summary>
        public static IntPtr GetDataStoreSettingWindowHandle(IntPtr panelHandle, string windowClass, string title)
        {
            return HWWin32API.GetParent(FindSetupControl(panelHandle, windowClass, title, editClass, null, modelCacheEditIndex + 1));
        }

        public static void SendModelCacheDirectorySettingMessage(IntPtr dataStoreWindowHandle, string modelCachePath)
        {
            // Indexes here count only the boxes below the data store page, so the cache box is 0
            // here but index 1 in the whole setup window.
            SetText(FindControl(dataStoreWindowHandle, editClass, null, modelCacheEditIndex), modelCachePath);
        }

        public static void SendModeStoreDirectorySettingMessage(IntPtr dataStoreWindowHandle, string modelStorePath)
        {
            SetText(FindControl(dataStoreWindowHandle, editClass, null, modelStoreEditIndex), modelStorePath);
        }

        public static void SendClickMessageOnInstallButton(IntPtr panelHandle, string windowClass, string title)
        {
            Click(FindSetupControl(panelHandle, windowClass, title, buttonClass, installButtonCaption));
        }

        /// <summary>
        /// A control of the setup window embedded in the panel.
        /// </summary>
        internal static IntPtr FindSetupControl(IntPtr panelHandle, string windowClass, string title, string controlClass, string caption, int index = 0)
        {
            IntPtr setupWindow = HWWin32API.FindWindowEx(panelHandle, IntPtr.Zero, windowClass, title);
            // When no child of the panel has this class and title, the control search is skipped
            // and IntPtr.Zero is returned.
            return setupWindow == IntPtr.Zero ? IntPtr.Zero : FindControl(setupWindow, controlClass, caption, index);
        }

        /// <summary>
        /// The index-th window below parent, at any depth, of the given class and, unless caption is
        /// null, the given caption; IntPtr.Zero when there is none.
        /// </summary>
        private static IntPtr FindControl(IntPtr parent, string controlClass, string caption, int index = 0)
        {
            IntPtr found = IntPtr.Zero;
            int seen = 0;
            // EnumChildWindows visits descendants, and the callback's false return stops it at the
            // first hit.
            HWWin32API.EnumChildWindows(parent, (hWnd, lParam) =>
            {
                // Short-circuiting means seen grows only for windows whose class and caption both
                // match. With index 1, the first match compares 0 == 1 and bumps seen to 1, and
                // the second compares 1 == 1 and is returned.
                if (ReadWindowString(hWnd, true) == controlClass && (caption == null || ReadWindowString(hWnd, false) == caption) && seen++ == index)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        private static string ReadWindowString(IntPtr hWnd, bool className)
        {
            // Names are read into a 256-character buffer, so a class or caption longer than 255
            // characters is cut off and cannot equal a longer target.
            StringBuilder sb = new StringBuilder(256);
            if (className)
            {
                HWWin32API.GetClassName(hWnd, sb, sb.Capacity);
            }
            else
            {
                HWWin32API.GetWindowText(hWnd, sb, sb.Capacity);
            }
            return sb.ToString();
        }

        private static void Click(IntPtr control)
        {
            // BM_CLICK makes the button act as if clicked, and SendMessage returns only after the
            // setup window has handled it.
            HWWin32API.SendMessage(control, HWWin32API.BM_CLICK, IntPtr.Zero, IntPtr.Zero);
        }

        private static void Check(IntPtr control, bool check)
        {
            // BM_SETCHECK sets the box's state directly, without going through a click.
            HWWin32API.SendMessage(control, HWWin32API.BM_SETCHECK, new IntPtr(check ? HWWin32API.BST_CHECKED : HWWin32API.BST_UNCHECKED), IntPtr.Zero);
        }

        private static void SetText(IntPtr control, string text)
        {
            // WM_SETTEXT replaces the box's whole text with the given string.
            HWWin32API.SendMessage(control, HWWin32API.WM_SETTEXT, IntPtr.Zero, text);
        }
    }
}

/*
 * Reads the Windows product name from the registry CurrentVersion key once, in the static
 * constructor, and answers OS questions with case-insensitive substring tests on that cached name.
 * Nothing refreshes it later.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace HWRevitServerInstall.Core.util
{
    class HWOSUtil
    {
        private static String osFullName;

        static HWOSUtil()
        {
            osFullName = "";
            try
            {
                osFullName = (String)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName");
                osFullName = osFullName.Trim();
            }
            catch (Exception)
            {
                // A missing key or value causes a null dereference that lands here, so any failure
                // leaves a fallback name that matches none of the checks below.
                osFullName = "未知系统名称";
            }
        }

        public static String GetOSFullName()
        {
            return osFullName;
        }

        public static bool IsWindows7()
        {
            // A plain substring test, so a longer product name that contains the phrase also
            // matches.
            return osFullName.ToLower().Contains("Windows 7".ToLower());
        }

        public static bool IsWindows8()
        {
            // Also matches names such as "Windows 8.1 Pro", because "windows 8" is a substring of
            // them.
            return osFullName.ToLower().Contains("Windows 8".ToLower());
        }

        public static bool IsWindows10()
        {
            return osFullName.ToLower().Contains("Windows 10".ToLower());
        }

        public static bool IsWindowsServer2008()
        {
            // Needs both parts only somewhere in the name, so "Windows Server 2008 R2 Standard"
            // counts.
            return osFullName.ToLower().Contains("Windows Server".ToLower())
                && osFullName.ToLower().Contains("2008");
        }
        public static bool IsWindowsServer2012()
        {
            return osFullName.ToLower().Contains("Windows Server 2012".ToLower());
        }
        public static bool IsWindowsServer2016()
        {
            return osFullName.ToLower().Contains("Windows Server 2016".ToLower());
        }
        public static bool IsWindowsServer2019()
        {
            return osFullName.ToLower().Contains("Windows Server 2019".ToLower());
        }

        public static bool IsWindowsServer()
        {
            // True for any server edition, including those that the year-specific checks also
            // match.
            return osFullName.ToLower().Contains("Windows Server".ToLower());
        }

        public static bool IsWindowsServer2020()
        {
            return osFullName.ToLower().Contains("Windows Server 2020".ToLower());
        }
    }
}

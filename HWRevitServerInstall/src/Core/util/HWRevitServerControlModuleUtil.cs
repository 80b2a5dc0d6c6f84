/*
 * Reads the control module's version from the Version key of the Common section in the CMInfo.ini
 * file in the given folder.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace HWRevitServerInstall.Core.util
{
    class HWRevitServerControlModuleUtil
    {
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static String GetVersion(String controlModuleCMInfoINIParentPath)
        {
            // "0.0.0" is returned for a missing file or key, a blank value, or any exception.
            String ret = "0.0.0";
            try
            {
                // Holds 255 characters, the same size passed to GetPrivateProfileString, so a
                // longer value comes back cut short.
                StringBuilder returnValue = new StringBuilder(255);
                String controlModuleCMInfoINIPath = Path.Combine(controlModuleCMInfoINIParentPath, "CMInfo.ini");
                HWWin32API.GetPrivateProfileString("Common", "Version", "", returnValue, 255, controlModuleCMInfoINIPath);
                // Surrounding whitespace is trimmed before the empty check, so a value of only
                // spaces also falls back to "0.0.0".
                ret = returnValue.ToString()
                    .Trim();
                if (string.IsNullOrEmpty(ret))
                {
                    ret = "0.0.0";
                }
            }
            catch (Exception e)
            {
                logger.Error("读取控制模块版本号发生错误：", e);
            }
            return ret;
        }
    }
}

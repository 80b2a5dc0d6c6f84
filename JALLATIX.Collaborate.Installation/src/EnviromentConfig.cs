using System.IO;
using System.Reflection;
using JALLATIX.Collaborate.Installation.Core;

namespace JALLATIX.Collaborate.Installation
{
    public class EnviromentConfig
    {
        /// <summary>
        /// Once the client is installed, the running installer is put where the uninstall and update
        /// shortcuts start it (a copy, unless it runs from there already). Other statuses change
        /// nothing.
        /// </summary>
        public static void ConfigEnviroment(InstallStatus status)
        {
            if (status != InstallStatus.eSuccess_Install_XT)
            {
                return;
            }
            string exePath = Assembly.GetExecutingAssembly().Location;
            string targetPath = Path.Combine(Constant.Instance.UnInstallUpdateExePath, Constant.XTInstallation);
            if (!string.Equals(Path.GetFullPath(exePath), Path.GetFullPath(targetPath), System.StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(exePath, targetPath, true);
            }
        }
    }
}

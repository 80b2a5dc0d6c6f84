using System.IO;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// Keeps the client's JSON user data, since install and update delete old product folders.
    /// </summary>
    public class CopyJSON
    {
        /// <summary>
        /// The client folder that the last client install recorded, while it still exists, else "".
        /// </summary>
        public static string GetProjectDataPath()
        {
            string dir = InstallConfig.Load(Path.Combine(Constant.Instance.InstallConfigPath, Constant.XTProductInstallConfig)).InstallDirectory;
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : "";
        }

        /// <summary>
        /// Copies the *.json files under dir, keeping their relative paths, into UserData under the
        /// install config folder.
        /// </summary>
        public static void CopyUserData(string dir)
        {
            string userDataDir = Path.Combine(Constant.Instance.InstallConfigPath, "UserData");
            foreach (string file in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories))
            {
                string target = Path.Combine(userDataDir, file.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using JALLATIX.Collaborate.Installation.Utils;

namespace JALLATIX.Collaborate.Installation.Core
{
    /// <summary>
    /// Installs the client from its downloaded zip.
    /// </summary>
    public class AddinInstallService
    {
        private const string AddinAssemblyName = "JALLATIX.Revit.Collaborate.dll";

        /// <summary>
        /// Unpacks the client into installDir\协同大师, registers the Revit add-in for each Revit
        /// version that the package carries (a folder named by the year), and makes the shortcuts,
        /// the uninstall link and the install record. False, logged, when any step fails.
        /// </summary>
        public Task<bool> Install(string installDir, string zipPath)
        {
            return Task.Run(() => InstallProduct(Path.Combine(installDir, Constant.XTClientDirName), zipPath,
                Constant.XTClientExeName, Constant.XTClientLnkName, Constant.XTProductID, true, Constant.XTProductInstallConfig, RegisterAddins));
        }

        private static void RegisterAddins(string productDir)
        {
            foreach (string yearDir in Directory.GetDirectories(productDir))
            {
                int year;
                string assemblyPath = Path.Combine(yearDir, AddinAssemblyName);
                if (int.TryParse(Path.GetFileName(yearDir), out year) && File.Exists(assemblyPath))
                {
                    CommonUtils.CreateAddin(assemblyPath, year);
                }
            }
        }

        /// <summary>
        /// Unpacks a product into productDir (clearing an old one first), then makes its desktop and
        /// menu shortcut, its uninstall link and its install record. False, logged, when any step
        /// fails.
        /// </summary>
        internal static bool InstallProduct(string productDir, string zipPath, string exeName, string lnkName, int productId,
            bool createMenuUninstall, string installConfig, Action<string> afterUnpack)
        {
            try
            {
                if (!CommonUtils.DeleteDirectory(productDir))
                {
                    return false;
                }
                ZipFile.ExtractToDirectory(zipPath, productDir);
                afterUnpack?.Invoke(productDir);
                CommonUtils.CreateShortCutToMenuAndDeskTop(Path.Combine(productDir, exeName), lnkName);
                CommonUtils.CreateUninstallLnk(productDir, productId, Constant.XTUninstallName, createMenuUninstall);
                CommonUtils.HandleInstallXml(installConfig, productDir);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex);
                return false;
            }
        }
    }
}

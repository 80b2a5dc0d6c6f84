using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace JALLATIX.Collaborate.Installation.AutodeskUninstallZip
{
    /// <summary>
    /// Autodesk's uninstall tool, carried as an embedded zip.
    /// </summary>
    public class AutodeskUninstallTool
    {
        public static readonly AutodeskUninstallTool Instance = new AutodeskUninstallTool();

        private const string ZipResourceName = "JALLATIX.Collaborate.Installation.AutodeskUninstallZip.AutodeskUninstallTool.zip";
        private const string ToolExeName = "AutodeskUninstallTool.exe";

        /// <summary>
        /// Unpacks the tool into a new folder under the temp folder and starts it.
        /// </summary>
        public void StartAutodeskUninstallTool()
        {
            string dir = Path.Combine(Path.GetTempPath(), "AutodeskUninstallTool_" + Guid.NewGuid());
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ZipResourceName))
            using (ZipArchive zip = new ZipArchive(stream))
            {
                zip.ExtractToDirectory(dir);
            }
            Process.Start(Path.Combine(dir, ToolExeName));
        }
    }
}

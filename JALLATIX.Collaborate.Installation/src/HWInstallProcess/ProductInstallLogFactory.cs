using System;
using System.IO;

namespace HWInstallProcess
{
    public class ProductInstallLogFactory
    {
        public static readonly ProductInstallLogFactory Instance = new ProductInstallLogFactory();

        /// <summary>
        /// Appends the time, product id and version of an installed client to the install log under
        /// CommonApplicationData.
        /// </summary>
        public void WriteInstallClientLog(int productId, string version)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HWInstallProcess");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "install.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}{3}", DateTime.Now, productId, version, Environment.NewLine));
        }
    }
}

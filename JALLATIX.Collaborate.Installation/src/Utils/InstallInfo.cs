/*
 * Holds the install root of the running install and derives the client and model server manager
 * exe paths from it. InstallPath must be set before either path is read, since Path.Combine throws
 * on null.
 */
using System.IO;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// Where the running install puts the products.
    /// </summary>
    public class InstallInfo
    {
        public static readonly InstallInfo Instance = new InstallInfo();

        public string InstallPath { get; set; }

        public string XTClientExePath
        {
            get { return Path.Combine(InstallPath, Constant.XTClientDirName, Constant.XTClientExeName); }
        }

        public string XTModelServerExePath
        {
            get { return Path.Combine(InstallPath, Constant.RevitServerModelMgrDirName, Constant.XTModelServerMgrExeName); }
        }
    }
}

/*
 * Builds the download clients for the package server's folders. Each call returns a new
 * ProductPackageDownload made of a product id, the server domain, a folder path ending in "/" and
 * the user id. The client folder uses XTProductID, and every other folder uses
 * XTModelServerProductID.
 */
using JALLATIX.Collaborate.Installation;

namespace HWInstallProcess
{
    /// <summary>
    /// The package server's folders: client/ (product 11), modelservermgr/ (product 12),
    /// modelserver/&lt;revitServerVersion&gt;/ and controlmodule/&lt;revitServerVersion&gt;/.
    /// </summary>
    public class XTPackageDownloadServerFactory
    {
        /// <summary>
        /// One shared instance is enough because the factory keeps no state.
        /// </summary>
        public static readonly XTPackageDownloadServerFactory Instance = new XTPackageDownloadServerFactory();

        public IProductPackageDownload GetService(string userId, string domain)
        {
            return new ProductPackageDownload(Constant.XTProductID, domain, "client/", userId);
        }

        /// <summary>
        /// What installs a model server for that Revit Server version.
        /// </summary>
        public IProductPackageDownload GetService(int revitServerVersion, string userId, string domain)
        {
            // The version goes straight into the path, so 2019 gives "modelserver/2019/".
            return new ProductPackageDownload(Constant.XTModelServerProductID, domain, "modelserver/" + revitServerVersion + "/", userId);
        }

        public IProductPackageDownload GetModelServerMgrService(string userId, string domain)
        {
            // This uses the same product id as the model server but an unversioned folder.
            return new ProductPackageDownload(Constant.XTModelServerProductID, domain, "modelservermgr/", userId);
        }

        public IProductPackageDownload GetModelControlServerService(int revitServerVersion, string userId, string domain)
        {
            return new ProductPackageDownload(Constant.XTModelServerProductID, domain, "controlmodule/" + revitServerVersion + "/", userId);
        }
    }
}

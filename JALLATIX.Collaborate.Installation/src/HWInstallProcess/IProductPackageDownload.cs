using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HWInstallProcess.api.bean;

namespace HWInstallProcess
{
    public interface IProductPackageDownload
    {
        /// <summary>
        /// The version that the server publishes.
        /// </summary>
        string Version { get; }

        /// <summary>
        /// Bytes of all its packages.
        /// </summary>
        long ProductSize { get; }

        /// <summary>
        /// Bytes of this service downloaded so far, and the speed as text.
        /// </summary>
        event Action<long, string> DownloadEvent;

        /// <summary>
        /// Downloads each package, in the server's order, into the temp folder; returns the product
        /// id, the package and its local zip path for each.
        /// </summary>
        Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage();
    }
}

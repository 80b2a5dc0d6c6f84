/*
 * Reads a package folder's version.xml in the constructor and then downloads every package it
 * lists. DownloadPackage runs on a pool thread and fetches the packages one after another into one
 * new temp folder. It raises DownloadEvent after every chunk with the total bytes so far and the
 * average speed. Every request URI comes from FileUri, which adds the escaped file name and the
 * userId query to the folder URI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using HWInstallProcess.api.bean;

namespace HWInstallProcess
{
    /// <summary>
    /// One folder of the package server: its version.xml is read at once, so Version and
    /// ProductSize are known before any download; this throws when the server can't be reached.
    /// </summary>
    class ProductPackageDownload : IProductPackageDownload
    {
        private readonly int _productId;
        private readonly Uri _folderUri;
        private readonly string _userId;
        private readonly List<SoftPublishVersionInfo> _packages;

        public ProductPackageDownload(int productId, string domain, string folder, string userId)
        {
            _productId = productId;
            // Trimming and re-adding "/" makes domains with and without a trailing slash give the
            // same base. Standard Uri resolution then replaces folder's last segment unless folder
            // ends with "/".
            _folderUri = new Uri(new Uri(domain.TrimEnd('/') + "/"), folder);
            _userId = userId;
            using (WebClient client = new WebClient())
            using (Stream stream = client.OpenRead(FileUri("version.xml")))
            {
                // The root of version.xml must be the serialized form of a List of
                // SoftPublishVersionInfo.
                _packages = (List<SoftPublishVersionInfo>)new XmlSerializer(typeof(List<SoftPublishVersionInfo>)).Deserialize(stream);
            }
        }

        public string Version
        {
            // The version of the last listed package; Last throws if the list is empty.
            get { return _packages.Last().version; }
        }

        public long ProductSize
        {
            // The sum of all packages' fileSize values, to compare against DownloadEvent's running
            // total.
            get { return _packages.Sum(p => p.fileSize); }
        }

        public event Action<long, string> DownloadEvent;

        public Task<List<Tuple<int, SoftPublishVersionInfo, string>>> DownloadPackage()
        {
            return Task.Run(() =>
            {
                var result = new List<Tuple<int, SoftPublishVersionInfo, string>>();
                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(dir);
                // Counts across all packages rather than per file, so the reported bytes are
                // cumulative.
                long downloaded = 0;
                Stopwatch watch = Stopwatch.StartNew();
                byte[] buffer = new byte[81920];
                foreach (SoftPublishVersionInfo package in _packages)
                {
                    // The fileName from version.xml is used both as the local name and in the
                    // request URI.
                    string zipPath = Path.Combine(dir, package.fileName);
                    using (WebClient client = new WebClient())
                    using (Stream input = client.OpenRead(FileUri(package.fileName)))
                    using (FileStream output = File.Create(zipPath))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            downloaded += read;
                            // Average speed since the start, e.g. 2,048,000 bytes after 4 s gives
                            // 2048000/1024/4 = "500.0KB/s"; Math.Max avoids dividing by zero on
                            // the first chunk.
                            DownloadEvent?.Invoke(downloaded, (downloaded / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001)).ToString("#0.0") + "KB/s");
                        }
                    }
                    // Results keep the order of version.xml.
                    result.Add(Tuple.Create(_productId, package, zipPath));
                }
                return result;
            });
        }

        private Uri FileUri(string fileName)
        {
            // A file name "a b.zip" is sent as "a%20b.zip"; a null userId is sent as an empty
            // value.
            return new Uri(_folderUri, Uri.EscapeDataString(fileName) + "?userId=" + Uri.EscapeDataString(_userId ?? ""));
        }
    }
}

/*
 * Runs the clients from XTPackageDownloadServerFactory against package_server.py under stubs. The
 * script is started with python3 on a free loopback port for each test and killed in Dispose.
 * Publish writes zips and a version.xml into a served folder before a service is created, because
 * creating one already contacts the server: an unreachable server throws at creation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using HWInstallProcess;
using Xunit;

namespace JALLATIX.Collaborate.Tests
{
    /// <summary>
    /// The download client against the package server stand-in, on a free loopback port.
    /// </summary>
    public class PackageDownloadTests : IDisposable
    {
        private readonly string _packages = TestEnvironment.NewDir();
        private readonly string _domain;
        private readonly Process _server;

        public PackageDownloadTests()
        {
            TestEnvironment.Init();
            // Port 0 lets the OS pick a free port. The listener is stopped so the script can bind
            // that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _domain = "http://127.0.0.1:" + port + "/";
            // The script gets the served folder and the port.
            _server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}",
                Path.Combine(TestEnvironment.RepoDir, "stubs", "package_server.py"), _packages, port)) { UseShellExecute = false });
            // This tries up to 100 connects 100 ms apart, about 10 seconds, and returns on the
            // first success. If none succeeds, the constructor ends without error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waiting for exit frees the port and process before the next test.
            _server.Kill();
            _server.WaitForExit();
        }

        /// <summary>
        /// Each package gets a zip holding "bytes of " plus its name and an entry in version.xml.
        /// The version is "1.2." plus the length of the entries so far, so the first entry is
        /// 1.2.0. The size is the content's length: 20 for Collaborate.
        /// </summary>
        private void Publish(string folder, params string[] packages)
        {
            string dir = Path.Combine(_packages, folder);
            Directory.CreateDirectory(dir);
            string entries = "";
            foreach (string package in packages)
            {
                File.WriteAllText(Path.Combine(dir, package + ".zip"), "bytes of " + package);
                entries += string.Format("<SoftPublishVersionInfo><version>1.2.{0}</version><fileName>{1}.zip</fileName><fileSize>{2}</fileSize></SoftPublishVersionInfo>",
                    entries.Length, package, ("bytes of " + package).Length);
            }
            File.WriteAllText(Path.Combine(dir, "version.xml"), "<?xml version=\"1.0\"?><ArrayOfSoftPublishVersionInfo>" + entries + "</ArrayOfSoftPublishVersionInfo>");
        }

        [Fact]
        public void ServicePublishesVersionAndSize()
        {
            Publish("client", "Collaborate");

            IProductPackageDownload service = XTPackageDownloadServerFactory.Instance.GetService("user1", _domain);

            // The single entry's version and size come back as Version and ProductSize.
            Assert.Equal("1.2.0", service.Version);
            Assert.Equal("bytes of Collaborate".Length, service.ProductSize);
        }

        [Fact]
        public async Task ModelServerPackagesDownloadInOrderByteForByte()
        {
            // The folder matches GetService(2019, …), which asks for "modelserver/2019/".
            Publish("modelserver/2019", "RevitServer2019", "ControlModule2019", "ModelServiceManager");
            IProductPackageDownload service = XTPackageDownloadServerFactory.Instance.GetService(2019, "user1", _domain);
            long lastReported = 0;
            service.DownloadEvent += (downloaded, speed) => lastReported = downloaded;

            var packages = await service.DownloadPackage();

            // The local paths come back in version.xml's order.
            Assert.Equal(new[] { "RevitServer2019.zip", "ControlModule2019.zip", "ModelServiceManager.zip" }, packages.Select(p => Path.GetFileName(p.Item3)));
            foreach (var package in packages)
            {
                // Item1 is the model server product id, 12.
                Assert.Equal(12, package.Item1);
                Assert.Equal("bytes of " + Path.GetFileNameWithoutExtension(package.Item2.fileName), File.ReadAllText(package.Item3));
            }
            // The last progress report must equal ProductSize.
            Assert.Equal(service.ProductSize, lastReported);
        }

        [Fact]
        public void UnreachableServerThrows()
        {
            // Nothing listens on loopback port 1, so creating the service throws.
            Assert.ThrowsAny<Exception>(() => XTPackageDownloadServerFactory.Instance.GetModelServerMgrService("user1", "http://127.0.0.1:1/"));
        }
    }
}

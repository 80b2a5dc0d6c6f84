/*
 * Tests the client and model server install services end to end on zips built by
 * TestEnvironment.MakeZip. After each install it checks that files land in the product's subfolder
 * under the install dir and that per-year addin manifests point at the installed dll. It also
 * checks that the product's install record under InstallConfigPath names the new folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using HWRevitServerInstall.Core.constant;
using JALLATIX.Collaborate.Installation;
using JALLATIX.Collaborate.Installation.Core;
using JALLATIX.Collaborate.Installation.Utils;
using Xunit;

namespace JALLATIX.Collaborate.Tests
{
    /// <summary>
    /// The services through which the install window installs the client and the model server.
    /// </summary>
    public class InstallServiceTests
    {
        public InstallServiceTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public async Task ClientInstallUnpacksRegistersAddinsAndRecordsIt()
        {
            string installDir = TestEnvironment.NewDir();
            // Two year folders each hold a dll, so the test can check that one manifest is written
            // per folder.
            string zip = TestEnvironment.MakeZip(Path.Combine(TestEnvironment.NewDir(), "client.zip"),
                new[] { Constant.XTClientExeName, "client" },
                new[] { Constant.XTInstallation, "installer" },
                new[] { "2998/JALLATIX.Revit.Collaborate.dll", "addin 2998" },
                new[] { "2999/JALLATIX.Revit.Collaborate.dll", "addin 2999" });
            // Client files go into the XTClientDirName subfolder, not into installDir itself.
            string clientDir = Path.Combine(installDir, Constant.XTClientDirName);

            Assert.True(await new AddinInstallService().Install(installDir, zip));

            Assert.Equal("client", File.ReadAllText(Path.Combine(clientDir, Constant.XTClientExeName)));
            foreach (string year in new[] { "2998", "2999" })
            {
                string manifest = Path.Combine(Constant.Instance.AddinDir, year, Constant.AddinFileName);
                // The manifest's Assembly element is the absolute dll path inside the client
                // folder. Each manifest folder is deleted so that later runs start without it.
                Assert.Contains("<Assembly>" + Path.Combine(clientDir, year, "JALLATIX.Revit.Collaborate.dll") + "</Assembly>", File.ReadAllText(manifest));
                Directory.Delete(Path.GetDirectoryName(manifest), true);
            }
            // The install also leaves the uninstall link in the client folder.
            Assert.True(File.Exists(Path.Combine(clientDir, Constant.XTUninstallName)));
            Assert.Equal(clientDir, InstallConfig.Load(Path.Combine(Constant.Instance.InstallConfigPath, Constant.XTProductInstallConfig)).InstallDirectory);
        }

        [Fact]
        public async Task ClientInstallOfAFileThatIsNoZipFails()
        {
            string notZip = Path.Combine(TestEnvironment.NewDir(), "client.zip");
            File.WriteAllText(notZip, "not a zip");

            // A file that isn't a zip makes Install return false rather than throw.
            Assert.False(await new AddinInstallService().Install(TestEnvironment.NewDir(), notZip));
        }

        [Fact]
        public async Task ModelServerManagerAloneIsInstalledAndRecorded()
        {
            string installDir = TestEnvironment.NewDir();
            string zip = TestEnvironment.MakeZip(Path.Combine(TestEnvironment.NewDir(), "ModelServiceManager.zip"),
                new[] { Constant.XTModelServerMgrExeName, "manager" },
                new[] { Constant.XTInstallation, "installer" });
            var service = new RvtServerInstallService(null);
            bool? finished = null;
            // The result comes through InstallFinishedEvent. If the event never fires, finished
            // stays null and Assert.True fails.
            service.InstallFinishedEvent += (success, tip, logPath, component) => finished = success;

            // The tuple has the shape that DownloadPackage returns: product id, version entry and
            // local zip path. Here it carries only the manager zip.
            await service.Install(installDir, TestEnvironment.NewDir(), null, null, Tuple.Create(Constant.XTModelServerProductID, new HWInstallProcess.api.bean.SoftPublishVersionInfo(), zip));

            string managerDir = Path.Combine(installDir, Constant.RevitServerModelMgrDirName);
            Assert.True(finished);
            Assert.Equal("manager", File.ReadAllText(Path.Combine(managerDir, Constant.XTModelServerMgrExeName)));
            // The manager is recorded in the model server's install record, not the client's.
            Assert.Equal(managerDir, InstallConfig.Load(Path.Combine(Constant.Instance.InstallConfigPath, Constant.XTModelServerProductInstallConfig)).InstallDirectory);
        }
    }
}

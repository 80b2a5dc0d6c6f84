/*
 * Tests what uninstall and update rest on. HandleInstallXml deletes recorded folders and rewrites
 * the record, and CreateUninstallLnk moves the installer out of the product folder. The tests also
 * cover ServerInfoConfig's fallback to the App.config it carries, the JSON user data copy, and the
 * versions read from SupportRevitVersion. Records are written and read at InstallConfigPath joined
 * with the record's file name.
 */
using System;
using System.IO;
using JALLATIX.Collaborate.Installation;
using JALLATIX.Collaborate.Installation.Utils;
using Xunit;

namespace JALLATIX.Collaborate.Tests
{
    /// <summary>
    /// What uninstall and update rest on.
    /// </summary>
    public class InstallationTests
    {
        public InstallationTests()
        {
            TestEnvironment.Init();
        }

        private static string ConfigPath(string name)
        {
            return Path.Combine(Constant.Instance.InstallConfigPath, name);
        }

        [Fact]
        public void UninstallDeletesTheRecordedFoldersAndKeepsOneItCannotDelete()
        {
            string installed = TestEnvironment.NewDir();
            string old = TestEnvironment.NewDir();
            // procfs refuses to rename or delete its folders, even for root.
            string undeletable = "/proc/1";
            // The record names the installed folder and two old ones, one of which cannot be
            // deleted.
            var config = new InstallConfig { InstallDirectory = installed, InstallTime = DateTime.Now };
            config.OldInstallDir.Add(old);
            config.OldInstallDir.Add(undeletable);
            config.Save(ConfigPath("uninstall.xml"));

            // Without a new folder, the call deletes the installed and old folders and clears
            // InstallDirectory. It keeps in OldInstallDir only the folder it failed to delete,
            // here /proc/1.
            CommonUtils.HandleInstallXml("uninstall.xml");

            Assert.False(Directory.Exists(installed));
            Assert.False(Directory.Exists(old));
            config = InstallConfig.Load(ConfigPath("uninstall.xml"));
            Assert.Equal("", config.InstallDirectory);
            Assert.Equal(new[] { undeletable }, config.OldInstallDir);
        }

        [Fact]
        public void InstallRecordsTheNewFolderAndNeverDeletesIt()
        {
            string current = TestEnvironment.NewDir();
            string previous = TestEnvironment.NewDir();
            var config = new InstallConfig { InstallDirectory = previous };
            // The current folder is listed as old with a trailing separator. The test expects it
            // to be dropped from the list but not deleted, so the match ignores that separator.
            config.OldInstallDir.Add(current + Path.DirectorySeparatorChar);
            config.Save(ConfigPath("install.xml"));

            // With a new folder, the previous InstallDirectory is deleted, the new one is recorded
            // and InstallTime is set.
            CommonUtils.HandleInstallXml("install.xml", current);

            Assert.True(Directory.Exists(current));
            Assert.False(Directory.Exists(previous));
            config = InstallConfig.Load(ConfigPath("install.xml"));
            Assert.Equal(current, config.InstallDirectory);
            Assert.Empty(config.OldInstallDir);
            // The time has to be fresh, within a minute of now.
            Assert.True(DateTime.Now - config.InstallTime < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void UninstallLinkStartsTheMovedInstallerWithUninstallArguments()
        {
            string productDir = TestEnvironment.NewDir();
            File.WriteAllText(Path.Combine(productDir, Constant.XTInstallation), "installer");

            // The call moves the installer from productDir to UnInstallUpdateExePath and writes
            // the link as key=value lines.
            CommonUtils.CreateUninstallLnk(productDir, Constant.XTModelServerProductID, Constant.XTUninstallName, false);

            string movedInstaller = Path.Combine(Constant.Instance.UnInstallUpdateExePath, Constant.XTInstallation);
            Assert.False(File.Exists(Path.Combine(productDir, Constant.XTInstallation)));
            Assert.Equal("installer", File.ReadAllText(movedInstaller));
            string[] link = File.ReadAllLines(Path.Combine(productDir, Constant.XTUninstallName));
            Assert.Contains("TargetPath=" + movedInstaller, link);
            // The arguments are "uninstall", the product folder and the product id, each quoted,
            // after a leading space.
            Assert.Contains(string.Format("Arguments= \"uninstall\" \"{0}\" \"{1}\"", productDir, Constant.XTModelServerProductID), link);
        }

        [Fact]
        public void InstallerRunningWithoutItsConfigFileReadsTheSettingsItCarries()
        {
            // The test process has no installer .exe.config, as the moved installer has none.
            Assert.Equal("http://127.0.0.1:8765/", ServerInfoConfig.Instance.CommonServerDomain);
            // With no .exe.config beside the test process, the value comes from the carried
            // App.config.
            Assert.False(ServerInfoConfig.Instance.IEProxyAvailable);
        }

        [Fact]
        public void UserDataJsonIsKeptBeforeTheClientFolderGoes()
        {
            string clientDir = TestEnvironment.NewDir();
            Directory.CreateDirectory(Path.Combine(clientDir, "projects"));
            File.WriteAllText(Path.Combine(clientDir, "projects", "p1.json"), "{\"id\":1}");
            File.WriteAllText(Path.Combine(clientDir, "readme.txt"), "not user data");
            new InstallConfig { InstallDirectory = clientDir }.Save(ConfigPath(Constant.XTProductInstallConfig));

            // The record names clientDir and the folder exists, so its path is returned.
            Assert.Equal(clientDir, CopyJSON.GetProjectDataPath());
            CopyJSON.CopyUserData(CopyJSON.GetProjectDataPath());

            string userData = Path.Combine(Constant.Instance.InstallConfigPath, "UserData");
            // Only *.json is copied, and it keeps its projects subfolder under UserData.
            Assert.Equal("{\"id\":1}", File.ReadAllText(Path.Combine(userData, "projects", "p1.json")));
            Assert.False(File.Exists(Path.Combine(userData, "readme.txt")));

            Directory.Delete(clientDir, true);
            // The record still names the folder, but once the folder is gone the result is "".
            Assert.Equal("", CopyJSON.GetProjectDataPath());
        }

        [Fact]
        public void EachOfferedRevitServerVersionIsRead()
        {
            foreach (SupportRevitVersion version in Enum.GetValues(typeof(SupportRevitVersion)))
            {
                var model = new SupportRevitVersionModel(version);
                if (version == SupportRevitVersion.eUnkown)
                {
                    // eUnkown yields -1 and is skipped.
                    Assert.Equal(-1, model.RevitServerVersion);
                    continue;
                }
                Assert.InRange(model.RevitServerVersion, 2017, 2020);
                // Every other member's name is "Revit Server " followed by its year, for example
                // "Revit Server 2019".
                Assert.Equal("Revit Server " + model.RevitServerVersion, model.RevitServerName);
            }
        }
    }
}

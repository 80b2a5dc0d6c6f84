/*
 * Tests the IIS, OS and dism checks around the model server. Each test works on files that
 * TestEnvironment writes: applicationHost.config for the IIS site, and a features file that the
 * dism script found first on PATH reads and rewrites. Each test checks the result the library gets
 * from them.
 */
using System.IO;
using HWRevitServerInstall;
using HWRevitServerInstall.Core;
using HWRevitServerInstall.Core.util;
using Xunit;

namespace JALLATIX.Collaborate.Tests
{
    public class HWRevitServerTests
    {
        /// <summary>
        /// Calling Init runs TestEnvironment's static constructor before any library call, so the
        /// registry, environment variables and PATH are already set.
        /// </summary>
        public HWRevitServerTests()
        {
            TestEnvironment.Init();
        }

        [Fact]
        public void GetIISStatusFollowsTheDefaultWebSite()
        {
            // The status follows "Default Web Site": serverAutoStart true gives 1, false gives 0,
            // and no such site gives -1.
            TestEnvironment.WriteSites("<site name=\"Default Web Site\" id=\"1\" serverAutoStart=\"true\" />");
            Assert.Equal(1, HWRevitServer.GetIISStatus());

            TestEnvironment.WriteSites("<site name=\"Default Web Site\" id=\"1\" serverAutoStart=\"false\" />");
            Assert.Equal(0, HWRevitServer.GetIISStatus());

            TestEnvironment.WriteSites("<site name=\"Other Site\" id=\"2\" />");
            Assert.Equal(-1, HWRevitServer.GetIISStatus());
        }

        [Fact]
        public void BindingsOfTheDefaultWebSiteAreHandedOn()
        {
            // The test expects the last http port (80, not 8080), the https port 8443 and the
            // net.tcp port from "808:*". It also expects the empty host of "*:80:" not to replace
            // last.example.
            TestEnvironment.WriteSites("<site name=\"Default Web Site\" id=\"1\"><bindings>"
                + "<binding protocol=\"http\" bindingInformation=\"*:8080:first.example\" />"
                + "<binding protocol=\"https\" bindingInformation=\"*:8443:last.example\" />"
                + "<binding protocol=\"http\" bindingInformation=\"*:80:\" />"
                + "<binding protocol=\"net.tcp\" bindingInformation=\"808:*\" />"
                + "</bindings></site>");
            var binding = HWIISUtil.GetRevitServerBindings();
            Assert.Equal(80, binding.httpPort);
            Assert.Equal(8443, binding.httpsPort);
            Assert.Equal(808, binding.nettcpPort);
            Assert.Equal("last.example", binding.domain);

            // A site with no bindings gives -1 for each port and an empty domain.
            TestEnvironment.WriteSites("<site name=\"Default Web Site\" id=\"1\" />");
            binding = HWIISUtil.GetRevitServerBindings();
            Assert.Equal(-1, binding.httpPort);
            Assert.Equal(-1, binding.httpsPort);
            Assert.Equal(-1, binding.nettcpPort);
            Assert.Equal("", binding.domain);
        }

        [Fact]
        public void OSNameFromTheRegistryDecidesWhetherRevitServerCanBeInstalled()
        {
            // TestEnvironment writes this name as the registry's ProductName, and the install
            // check rejects it.
            Assert.Equal(TestEnvironment.WindowsName, HWRevitServerInstaller.GetOSFullName());
            Assert.False(HWRevitServerInstaller.IsRightOS2InstallRevitServer());
        }

        [Fact]
        public async System.Threading.Tasks.Task WindowsFeaturesCheckNeedsIISWebServerRole()
        {
            // IIS-WebServerRole only has to be listed; Disabled still counts. Without that line,
            // or with no features file for dism to read, the check returns false.
            TestEnvironment.WriteDismFeatures("IIS-WebServerRole=Disabled", "NetFx3=Enabled");
            Assert.True(await HWRevitServerInstaller.HaveWindowsFeatures2RunRevitServer());

            TestEnvironment.WriteDismFeatures("NetFx3=Enabled");
            Assert.False(await HWRevitServerInstaller.HaveWindowsFeatures2RunRevitServer());

            File.Delete(TestEnvironment.DismFeaturesPath);
            Assert.False(await HWRevitServerInstaller.HaveWindowsFeatures2RunRevitServer());
        }

        [Fact]
        public void EnableStepEnablesOnlyTheNeededFeaturesThatTheSystemLists()
        {
            TestEnvironment.WriteDismFeatures("IIS-WebServerRole=Disabled", "IIS-WebServer=Disabled", "Games=Disabled");
            // The listing's output is fed into the enable step, which picks from it the needed
            // features that the system offers.
            string listing = HWCMDRunner.Excute_Dism_Get_Features(null, true);
            bool requiredRestart;
            string output = HWCMDRunner.Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run(null, listing, out requiredRestart, true);

            Assert.Contains("The operation completed successfully", output);
            Assert.False(requiredRestart);
            // The needed IIS features become Enabled, while Games, which is not needed, stays
            // Disabled, and the order of lines is kept.
            Assert.Equal(new[] { "IIS-WebServerRole=Enabled", "IIS-WebServer=Enabled", "Games=Disabled" }, File.ReadAllLines(TestEnvironment.DismFeaturesPath));
        }

        [Fact]
        public void FeatureInfoStepAsksForRestartWhenAFeatureIsPending()
        {
            TestEnvironment.WriteDismFeatures("IIS-WebServerRole=Enabled", "IIS-WebServer=Enabled");
            string listing = HWCMDRunner.Excute_Dism_Get_Features(null, true);
            bool requiredRestart;
            // All needed features are Enabled, so no restart is asked for.
            HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(null, listing, out requiredRestart, true);
            Assert.False(requiredRestart);

            // The listing from before is reused with the file changed, so the info step reads each
            // feature's current state rather than the listing. "Enable Pending" then asks for a
            // restart.
            TestEnvironment.WriteDismFeatures("IIS-WebServerRole=Enabled", "IIS-WebServer=Enable Pending");
            HWCMDRunner.Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(null, listing, out requiredRestart, true);
            Assert.True(requiredRestart);
        }
    }
}

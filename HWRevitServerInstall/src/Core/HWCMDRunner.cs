/*
 * Runs dism.exe and aspnet_regiis.exe as child processes and returns what they print, so the
 * installer can check and enable the Windows features the server needs. The listing from
 * Excute_Dism_Get_Features has to come first: the info and enable methods take that text and keep
 * only the needed feature names it contains. Every call goes through Run, which logs the command
 * line, reports each output line as progress and sets an exit code. The regexes look for the
 * English labels "Feature Name" and "State", which dism prints when /English is appended.
 */
using HWRevitServerInstall.Core.constant;
using HWRevitServerInstall.Core.util;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace HWRevitServerInstall.Core
{
    /// <summary>
    /// Lists and enables the Windows features that Revit Server needs, through dism.exe.
    /// </summary>
    class HWCMDRunner
    {
        /// <summary>
        /// One log4net logger for the class, named after the declaring type.
        /// </summary>
        private static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// dism's exit code when a restart is needed to finish.
        /// </summary>
        private const int dismRestartRequiredExitCode = 3010;

        /// <summary>
        /// Returns the full feature listing text, which callers pass on to the other dism methods;
        /// it is "" when dism could not be started.
        /// </summary>
        public static string Excute_Dism_Get_Features(IProgress<string> progress, bool enableEnglishOutput)
        {
            int exitCode;
            return RunDism(progress, "/Online /Get-Features", enableEnglishOutput, out exitCode);
        }

        /// <summary>
        /// Asks dism afresh for the state of each needed feature that the system lists; a pending
        /// state means Windows must restart first.
        /// </summary>
        public static string Execute_Dism_Get_FeatureInfo_4_RevitServer2Run(IProgress<string> progress, string allFeaturesInSystem, out bool requiredRestart, bool enableEnglishOutput)
        {
            // Stays false unless at least one queried feature reports a pending state.
            requiredRestart = false;
            StringBuilder output = new StringBuilder();
            foreach (string name in NeededFeaturesInSystem(allFeaturesInSystem))
            {
                int exitCode;
                // A null progress keeps dism's raw lines out of the progress feed, so each feature
                // reports only the one summary line below.
                string info = RunDism(null, "/Online /Get-FeatureInfo /FeatureName:" + name, enableEnglishOutput, out exitCode);
                output.AppendLine(info);
                // Multiline makes ^ and $ apply to each line, and the trailing \s* also takes the
                // \r that AppendLine leaves before each \n; e.g. "State : Enable Pending" gives
                // "Enable Pending".
                Match stateMatch = Regex.Match(info, @"^\s*State\s*:\s*(.+?)\s*$", RegexOptions.Multiline);
                // When no State line is found (for example, dism did not start), the state is ""
                // and does not trigger a restart.
                string state = stateMatch.Success ? stateMatch.Groups[1].Value : "";
                HWProgressUtil.Report(progress, name + " : " + state);
                logger.Info(name + " : " + state);
                if (state.Equals("Enable Pending", StringComparison.OrdinalIgnoreCase)
                    || state.Equals("Disable Pending", StringComparison.OrdinalIgnoreCase))
                {
                    requiredRestart = true;
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Enables, in one dism call, the needed features that the system lists (dism refuses a
        /// name it does not know).
        /// </summary>
        public static string Execute_Dism_Batch_Enable_Feature_4_RevitServer2Run(IProgress<string> progress, string allFeaturesInSystem, out bool requiredRestart, bool enableEnglishOutput)
        {
            // For listed needed features A and B this builds "/Online /Enable-Feature
            // /FeatureName:A /FeatureName:B /All /NoRestart". /All also enables their parent
            // features, and /NoRestart leaves any restart to the caller.
            string arguments = "/Online /Enable-Feature" + string.Concat(NeededFeaturesInSystem(allFeaturesInSystem).Select(n => " /FeatureName:" + n)) + " /All /NoRestart";
            int exitCode;
            string output = RunDism(progress, arguments, enableEnglishOutput, out exitCode);
            // Either exit code 3010 or the English restart message is enough to flag a restart.
            requiredRestart = exitCode == dismRestartRequiredExitCode
                || output.IndexOf("Restart Windows to complete this operation", StringComparison.OrdinalIgnoreCase) >= 0;
            return output;
        }

        public static string Execute_aspnet_regiis_4_Win7(IProgress<string> progress)
        {
            if (!HWOSUtil.IsWindows7())
            {
                return "当前系统不是Windows 7，无需执行aspnet_regiis。";
            }
            // Uses the 64-bit .NET 4 copy under %windir%; -i registers ASP.NET with IIS.
            string aspnetRegiis = Path.Combine(Environment.GetEnvironmentVariable("windir"), @"Microsoft.NET\Framework64\v4.0.30319\aspnet_regiis.exe");
            int exitCode;
            return Run(progress, aspnetRegiis, "-i", out exitCode);
        }

        /// <summary>
        /// The names of HWFeatureNames2RunRevitServer that the dism listing holds.
        /// </summary>
        private static List<string> NeededFeaturesInSystem(string allFeaturesInSystem)
        {
            // Case-insensitive, so a name differing only in letter case from the one in
            // HWFeatureNames2RunRevitServer still matches.
            HashSet<string> listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null listing is treated as empty, so no names match; each match captures the first
            // non-space token after "Feature Name :".
            foreach (Match m in Regex.Matches(allFeaturesInSystem ?? "", @"^\s*Feature Name\s*:\s*(\S+)", RegexOptions.Multiline))
            {
                listed.Add(m.Groups[1].Value);
            }
            // The result follows the order of HWFeatureNames2RunRevitServer.Names, not the order
            // of the listing.
            return HWFeatureNames2RunRevitServer.Names.Where(listed.Contains).ToList();
        }

        private static string RunDism(IProgress<string> progress, string arguments, bool enableEnglishOutput, out int exitCode)
        {
            // /English goes after all other arguments, so every dism call is switched the same
            // way.
            return Run(progress, "dism.exe", arguments + (enableEnglishOutput ? " /English" : ""), out exitCode);
        }

        /// <summary>
        /// Runs the program itself, reports each line it prints and returns them all; "" when it
        /// cannot be started.
        /// </summary>
        private static string Run(IProgress<string> progress, string fileName, string arguments, out int exitCode)
        {
            // Remains -1 if the process cannot start or an exception occurs before it exits.
            exitCode = -1;
            StringBuilder output = new StringBuilder();
            try
            {
                logger.Info(fileName + " " + arguments);
                ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
                // Redirecting standard output requires UseShellExecute to be false.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                using (Process process = Process.Start(startInfo))
                {
                    string line;
                    // Stdout is read to its end before WaitForExit, so the child cannot block on a
                    // full output pipe while this thread waits for it.
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.AppendLine(line);
                        HWProgressUtil.Report(progress, line);
                    }
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, and whatever output was read so far is
                // still returned.
                logger.Error("运行【" + fileName + "】发生异常：", e);
            }
            return output.ToString();
        }
    }
}

/*
 * Sets the machine state the libraries read, once, in a static constructor that Init triggers.
 * This covers a Windows name in the registry, programdata, the IIS and dism files' paths in
 * environment variables, and the dism script first on PATH. Test parallelisation is off because
 * all tests share these settings and files.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALLATIX.Collaborate.Tests
{
    /// <summary>
    /// What the library reads from this machine, set before its first use: the Windows name in
    /// Mono's registry, programdata, the IIS and dism stand-ins' files, and dism on PATH.
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// GetOSFullName is expected to return this name, and the install check to reject it.
        /// </summary>
        public const string WindowsName = "Windows Server 2008 R2 Standard";

        public static readonly string RepoDir;
        /// <summary>
        /// A GUID per run keeps runs apart.
        /// </summary>
        public static readonly string TempDir = Path.Combine(Path.GetTempPath(), "JALLATIX.Collaborate.Tests", Guid.NewGuid().ToString());
        public static readonly string IISConfigPath = Path.Combine(TempDir, "applicationHost.config");
        public static readonly string DismFeaturesPath = Path.Combine(TempDir, "dism-features.txt");

        static TestEnvironment()
        {
            // This walks up from the test assembly's folder to the first folder that holds stubs.
            RepoDir = Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location);
            while (!Directory.Exists(Path.Combine(RepoDir, "stubs")))
            {
                RepoDir = Path.GetDirectoryName(RepoDir.TrimEnd(Path.DirectorySeparatorChar));
            }
            Directory.CreateDirectory(TempDir);
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
            {
                key.SetValue("ProductName", WindowsName);
            }
            // programdata is set only when empty, so a value the machine already has is kept.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("programdata")))
            {
                Environment.SetEnvironmentVariable("programdata", Path.Combine(TempDir, "programdata"));
            }
            // The IIS config and the dism script read these paths.
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", IISConfigPath);
            Environment.SetEnvironmentVariable("DISM_STUB_FEATURES", DismFeaturesPath);
            // Prepending the script folder makes it the dism found first.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoDir, "stubs", "dism") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// The body is empty because calling it is enough to run the static constructor first.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// A new empty folder under the tests' temporary folder.
        /// </summary>
        public static string NewDir()
        {
            string dir = Path.Combine(TempDir, Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A zip at path holding the given entries (name, content).
        /// </summary>
        public static string MakeZip(string path, params string[][] entries)
        {
            using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
            {
                foreach (string[] entry in entries)
                {
                    // Each entry is a name and a content. A name such as "2998/…" makes a folder
                    // in the zip.
                    using (var writer = new StreamWriter(zip.CreateEntry(entry[0]).Open()))
                    {
                        writer.Write(entry[1]);
                    }
                }
            }
            return path;
        }

        public static void WriteSites(string sites)
        {
            // The given site elements are wrapped in configuration/system.applicationHost/sites.
            File.WriteAllText(IISConfigPath, "<configuration><system.applicationHost><sites>" + sites + "</sites></system.applicationHost></configuration>");
        }

        public static void WriteDismFeatures(params string[] lines)
        {
            // Each line is one feature, written as Name=State.
            File.WriteAllLines(DismFeaturesPath, lines);
        }
    }
}

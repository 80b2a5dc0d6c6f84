using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// The install record of one product: where it is installed, when, and the old folders that
    /// could not be deleted yet.
    /// </summary>
    public class InstallConfig
    {
        public string InstallDirectory { get; set; } = "";

        public DateTime InstallTime { get; set; }

        public List<string> OldInstallDir { get; set; } = new List<string>();

        /// <summary>
        /// An empty record when the file is missing.
        /// </summary>
        public static InstallConfig Load(string path)
        {
            if (!File.Exists(path))
            {
                return new InstallConfig();
            }
            using (var stream = File.OpenRead(path))
            {
                return (InstallConfig)new XmlSerializer(typeof(InstallConfig)).Deserialize(stream);
            }
        }

        public void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(InstallConfig)).Serialize(stream, this);
            }
        }
    }
}

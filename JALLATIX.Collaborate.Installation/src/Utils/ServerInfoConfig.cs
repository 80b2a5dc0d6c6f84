using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// The package server and proxy settings, from App.config's appSettings.
    /// </summary>
    public class ServerInfoConfig
    {
        public static readonly ServerInfoConfig Instance = new ServerInfoConfig();

        private const string AppConfigResourceName = "JALLATIX.Collaborate.Installation.App.config";

        private ServerInfoConfig()
        {
            CommonServerDomain = GetAppSetting("CommonServerDomain");
            IEProxyAvailable = bool.Parse(GetAppSetting("IEProxyAvailable"));
        }

        public string CommonServerDomain { get; private set; }

        public bool IEProxyAvailable { get; private set; }

        /// <summary>
        /// The key from the .exe.config beside the exe; where there is none (the installer moved alone
        /// for uninstall and update), from the App.config that the exe carries.
        /// </summary>
        private static string GetAppSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (value != null)
            {
                return value;
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AppConfigResourceName))
            {
                return XDocument.Load(stream).Root.Element("appSettings").Elements("add")
                    .Where(add => (string)add.Attribute("key") == key)
                    .Select(add => (string)add.Attribute("value"))
                    .FirstOrDefault();
            }
        }
    }
}

using System.Configuration;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// The package server and proxy settings, from App.config's appSettings.
    /// </summary>
    public class ServerInfoConfig
    {
        public static readonly ServerInfoConfig Instance = new ServerInfoConfig();

        private ServerInfoConfig()
        {
            CommonServerDomain = ConfigurationManager.AppSettings["CommonServerDomain"];
            IEProxyAvailable = bool.Parse(ConfigurationManager.AppSettings["IEProxyAvailable"]);
        }

        public string CommonServerDomain { get; private set; }

        public bool IEProxyAvailable { get; private set; }
    }
}

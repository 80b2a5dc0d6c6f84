using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace HWRevitServerInstall.Core.util
{
    class HWEnvironmentUtil
    {
        /// <summary>
        /// Whether this process runs with administrator rights.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The first IPv4 address of this machine, or "" when it has none.
        /// </summary>
        public static string GetLocalIP()
        {
            IPAddress ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? "" : ip.ToString();
        }
    }
}

// Stand-in for WUApiLib, the Windows Update Agent's type library, which only Windows has.
// RebootRequired is true when this machine says a reboot is pending (Debian's /var/run/reboot-required).
using System.IO;

namespace WUApiLib
{
    public class SystemInformation
    {
        public bool RebootRequired
        {
            get { return File.Exists("/var/run/reboot-required"); }
        }
    }
}

/*
 * Carries the host name and the net.tcp, HTTP and HTTPS ports of a site's bindings; the
 * constructor starts with an empty domain and every port at -1.
 */
using System;

namespace HWRevitServerInstall.Core.bean
{
    public class HWRevitServerBinding
    {
        public String domain { get; set; }
        public int nettcpPort { get; set; }
        public int httpPort { get; set; }
        public int httpsPort { get; set; }

        /// <summary>
        /// -1 marks a port for which no binding was found, so a reader can tell it apart from a
        /// real port number.
        /// </summary>
        public HWRevitServerBinding()
        {
            domain = "";
            nettcpPort = -1;
            httpPort = -1;
            httpsPort = -1;
        }
    }
}

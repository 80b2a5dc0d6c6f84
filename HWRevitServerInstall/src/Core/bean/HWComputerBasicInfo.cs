/*
 * Holds a computer's OS name, computer name, IP and hardware code as settable strings, with no
 * logic.
 */
using System;

namespace HWRevitServerInstall.Core.bean
{    
    public class HWComputerBasicInfo
    {
        public String osFullName { get; set; }
        public String computerName { get; set; }
        public String ip { get; set; }
        public String hardwareCode { get; set; }
    }
}

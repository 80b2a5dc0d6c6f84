/*
 * Describes one install: a numeric version, the control module version, roles as a single string,
 * the install, model and cache paths, a native flag, and nested computer and binding details.
 */
using System;

namespace HWRevitServerInstall.Core.bean
{
    public class RevitServerInstallInfo
    {
        public int version { get; set; }
        public String controlModuleVersion { get; set; }
        public String roles { get; set; }
        public String installPath { get; set; }
        
        public String modelPath { get; set; }
        public String cachePath { get; set; }
        public bool native { get; set; }
        public HWComputerBasicInfo revitServerComputerInfo { get; set; }

        public HWRevitServerBinding revitServerBinding { get; set; }
    }
}

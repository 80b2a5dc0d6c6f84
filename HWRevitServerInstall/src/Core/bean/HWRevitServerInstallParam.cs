/*
 * Groups what an install needs: the setup executable, the install folder, the controller module,
 * the central model store and cache paths, and the server roles to set up.
 */
using System;
using System.Collections.Generic;

namespace HWRevitServerInstall.Core.bean
{
    public class HWRevitServerInstallParam
    {
        public String setupExePath { get; set; }
        public String installPath { get; set; }
        public String controllerModulePath { get; set; }
        public String centerModelStorePath { get; set; }
        public String centerModelCachePath { get; set; }
        /// <summary>
        /// A HashSet, so each role appears at most once however often it is added.
        /// </summary>
        public HashSet<RevitServerRole> roles { get; set; }
    }
    public enum RevitServerRole
    {
        /// <summary>
        /// 主机
        /// </summary>
        Host,
        /// <summary>
        /// 加速器
        /// </summary>
        Accelerator,
        Admin
    }
}

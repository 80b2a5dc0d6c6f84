/*
 * Tags fields of the SupportRevitVersion enum with a server name and version number.
 * SupportRevitVersionModel reads that tag back through reflection to fill its own properties. A
 * new model starts with CanInstall true and Native false, and ModelPath stays null until a caller
 * sets it.
 */
using System;

namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// At most one tag per field. The parameterless form stands for an unknown entry with name
    /// "unkown" and number -1.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public class RevitVersionInfoAttribute : Attribute
    {
        public RevitVersionInfoAttribute() {
            RevitServerName = "unkown";
            RevitServerNumber = -1;
        }
        public RevitVersionInfoAttribute(string name,int iVersion):this()
        {
            RevitServerName = name;
            RevitServerNumber = iVersion;
        }

        public string RevitServerName { get; private set; }
        public int RevitServerNumber { get; private set; }
    }


    public class SupportRevitVersionModel
    {
        SupportRevitVersion _supportRevitVersion = SupportRevitVersion.eUnkown;

        private SupportRevitVersionModel()
        {
            CanInstall = true;
            Native = false;
        }
        public SupportRevitVersionModel(SupportRevitVersion supportRevitVersion):this()
        {
            //获取该ＩＤ的version
            _supportRevitVersion = supportRevitVersion;
            //获取属性
            var info = GetRevitVersionInfoAttribute(supportRevitVersion);
            RevitServerName = info.RevitServerName;
            RevitServerVersion = info.RevitServerNumber;
        }

        public string RevitServerName { get; set; }
        public int RevitServerVersion { get; set; }
        public bool CanInstall { get; set; }

        public bool Native { get; set; }

        /// <summary>
        /// server模式的安装路径
        /// </summary>
        public string ModelPath { get; set; }

        RevitVersionInfoAttribute GetRevitVersionInfoAttribute(SupportRevitVersion revitVersion)
        {
            // Looks up the enum field named by the value's text and takes its first attribute, so
            // every value passed in must carry one, otherwise indexing [0] throws.
            return ((RevitVersionInfoAttribute[])revitVersion.GetType().GetField(revitVersion.ToString()).GetCustomAttributes(typeof(RevitVersionInfoAttribute), false))[0];
        }
    }

}

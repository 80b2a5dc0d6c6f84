/*
 * Holds the installer's shared settings: product IDs, configuration file and executable names,
 * default install paths, and folders under ProgramData that the single Instance creates on first
 * use. Static members are read directly. The instance paths and the two version strings go through
 * Constant.Instance, whose versions are filled from the download services before the install
 * window opens.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
namespace JALLATIX.Collaborate.Installation
{
    public class Constant
    {
        /// <summary>
        /// 共用属性(安装配置文件保存路径)
        /// </summary>
        public readonly string InstallConfigPath;

        /// <summary>
        /// 默认安装位置
        /// </summary>
        public const string DefaultAppInstallDir = @"C:\alvotor\";

        /// <summary>
        /// 实时协同产品ID
        /// </summary>
        public const int XTProductID = 11;

        /// <summary>
        /// 模型服务端产品ID
        /// </summary>
        public const int XTModelServerProductID = 12;

        /// <summary>
        /// 实时协同产品安装配置文件名称
        /// </summary>
        public const string XTProductInstallConfig = "xtclient.xml";

        /// <summary>
        /// 模型服务端产品安装配置文件名称
        /// </summary>
        public const string XTModelServerProductInstallConfig = "xtserver.xml";

        /// <summary>
        /// Revit Server默认安装路径
        /// </summary>
        public const string DefaultRevitServerInstallDir = @"C:\ProgramData\HWModelServer\Data\Revit Server {0}\";

        /// <summary>
        /// Matches the default Revit Server folder for any four-digit version, with or without a
        /// trailing backslash: C:\ProgramData\HWModelServer\Data\Revit Server 1234\ matches, while
        /// Revit Server 12\ does not.
        /// </summary>
        public const string DefaultRevitServerInstallDirPattern = @"^C:\\ProgramData\\HWModelServer\\Data\\Revit Server \d\d\d\d\\?$";

        public const string URL_REVIT_SERVER_HELP = "http://bbs.example/forum.php?mod=viewthread&tid=2305&extra=";

        public readonly string UnInstallUpdateExePath;

        public readonly string AddinDir;

        /// <summary>
        /// Same value as AddinFileName below.
        /// </summary>
        public const string XTAddinName = "@JALLATIX.Revit.Collaborate.addin";
        public const string XTClientExeName = "TeamworkMaster.exe";

        public const string OriXTClientExeName = "JALLATIX.Collaborate.ClientApp.exe";
        public const string XTClientLnkName = "协同大师.lnk";
        public const string XTUninstallName = "卸载.lnk";

        public const string XTModelServerMgrExeName = "ModelServiceManager.exe";

        public const string OriXTModelServerMgrExeName = "JALLATIX.Collaborate.ModelServerApp.exe";


        public const string XTInstallation = "JALLATIX.Collaborate.Installation.exe";

        public const string XTModelServerMgrLnkName = "协同大师模型服务端.lnk";

        /// <summary>
        /// Addin配置文件名
        /// </summary>
        public const string AddinFileName = "@JALLATIX.Revit.Collaborate.addin";

        /// <summary>
        /// Revit服务端模型管理工具名
        /// </summary>
        public const string RevitServerModelMgrDirName = "Revit Server Dashboard";

        /// <summary>
        /// 协同客户端名字
        /// </summary>
        public const string XTClientDirName = "协同大师";

        /// <summary>
        /// Private, so Instance is the only object; it computes the add-in folder and creates the
        /// two ProgramData subfolders if they are absent, so later code can write to them without
        /// checking.
        /// </summary>
        private Constant()
        {
            AddinDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Autodesk\Revit\Addins\";
            string programdata = System.Environment.GetEnvironmentVariable("programdata");
            UnInstallUpdateExePath = Path.Combine(programdata, "GaltaRiaProgram\\install");
            if (!Directory.Exists(UnInstallUpdateExePath))
            {
                Directory.CreateDirectory(UnInstallUpdateExePath);
            }
            InstallConfigPath = Path.Combine(programdata, "GaltaRiaProgram\\commonConfig");
            if (!Directory.Exists(InstallConfigPath))
            {
                Directory.CreateDirectory(InstallConfigPath);
            }
        }



        /// <summary>
        /// Created when the class is first touched, so the directory creation in the constructor
        /// happens then; an exception there surfaces as a type initialization error on that first
        /// access.
        /// </summary>
        public static readonly Constant Instance = new Constant();

        /// <summary>
        /// 安装协同大师(联机)时，确保该驱动器可用空间最低是5G
        /// </summary>
        public static double MinRevitServerStorageSize = 5;
        /// <summary>
        /// Computed once from the field above during static initialization, giving "5"; later
        /// changes to MinRevitServerStorageSize do not show up here.
        /// </summary>
        public static string StrMinRevitServerStorageSize = MinRevitServerStorageSize.ToString();


        /// <summary>
        /// 获取或设置实时协同版本号
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// 获取或设置模型服务端版本号
        /// </summary>
        public string ModelSrvVersion { get; set; }

        /// <summary>
        /// Same location as AddinDir, but recomputed on every read and usable without the instance.
        /// </summary>
        public static string RevitAddinsPath
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), 
                    "Autodesk\\Revit\\Addins\\");
                         
            }
        }
    }
}

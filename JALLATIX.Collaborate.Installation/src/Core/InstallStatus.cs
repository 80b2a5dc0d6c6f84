/*
 * Install outcomes; only eSuccess_Install_XT makes ConfigEnviroment copy the installer.
 */
namespace JALLATIX.Collaborate.Installation.Core
{
    public enum InstallStatus
    {
        eUnkown,
        eSuccess_Install_XT,
        eFailed_Install_XT,
        eSuccess_Install_SR,
        eFailed_Install_SR
    }
}

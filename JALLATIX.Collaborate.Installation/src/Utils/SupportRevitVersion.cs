/*
 * Lists the Revit Server versions on offer, each tagged with a display name and year. eUnkown has
 * an attribute without arguments, which the tests read as year -1.
 */
namespace JALLATIX.Collaborate.Installation.Utils
{
    /// <summary>
    /// The Revit Server versions offered for install.
    /// </summary>
    public enum SupportRevitVersion
    {
        [RevitVersionInfo]
        eUnkown,
        [RevitVersionInfo("Revit Server 2017", 2017)]
        eRevitServer2017,
        [RevitVersionInfo("Revit Server 2018", 2018)]
        eRevitServer2018,
        [RevitVersionInfo("Revit Server 2019", 2019)]
        eRevitServer2019,
        [RevitVersionInfo("Revit Server 2020", 2020)]
        eRevitServer2020
    }
}

// Stand-in for Autodesk's uninstall tool, which can't be had. It only says what it is.
using System.Windows.Forms;

namespace AutodeskUninstallTool
{
    static class Program
    {
        static void Main()
        {
            MessageBox.Show("This is a stand-in for Autodesk's uninstall tool, which this build can't include. "
                + "Uninstall Autodesk products from Windows' Programs and Features instead.", "AutodeskUninstallTool");
        }
    }
}

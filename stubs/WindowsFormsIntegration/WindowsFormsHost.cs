// Stand-in for WPF's WindowsFormsHost (assembly WindowsFormsIntegration), which Mono lacks. It only
// holds the Windows Forms control that it is given, so that the tests can load the classes that
// keep one; no window is shown.
namespace System.Windows.Forms.Integration
{
    public class WindowsFormsHost
    {
        public Control Child { get; set; }
    }
}

/*
 * Holds the page shown when the client install fails; the constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace JALLATIX.Collaborate.Installation.UI
{
    /// <summary>
    /// FailedXTUControl.xaml 的交互逻辑
    /// </summary>
    public partial class FailedXTUControl : UserControl
    {
        public FailedXTUControl()
        {
            InitializeComponent();
        }
    }
}

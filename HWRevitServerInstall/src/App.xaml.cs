using System.Windows;

namespace HWRevitServerInstall
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
      
    }
}

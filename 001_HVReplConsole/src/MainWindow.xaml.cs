using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media.Animation;

namespace HVReplConsole
{
    /// <summary>
    /// Main shell window; page content comes from the ModernUI framework.
    /// </summary>
    public class MainWindow : ModernWindow
    {
        /// <summary>
        /// This field is not read by the shown code.
        /// </summary>
        public string test = "hi";
        public MainWindow()
        {
        }
    }
}

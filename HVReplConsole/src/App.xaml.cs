using System.Windows;

namespace HVReplConsole
{
    /// <summary>
    /// Starts the console by showing the main window with its pages.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            new MainWindow().Show();
        }
    }
}

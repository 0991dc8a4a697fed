/*
 * Builds the application's main window: it sets the title and creates one menu group with three
 * page links, "about", "settings" and "license". It then opens the first link as the starting
 * page.
 */
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using FirstFloor.ModernUI.Windows.Controls;
using System;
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
        /// This field is not read anywhere.
        /// </summary>
        public string test = "hi";
        /// <summary>
        /// Each link's Source is a relative URI. Links appear in the menu in the order they are
        /// added.
        /// </summary>
        public MainWindow()
        {
            Title = "HV Replication Monitor Console";
            LinkGroup pages = new LinkGroup { DisplayName = "HV Replication Monitor" };
            pages.Links.Add(new Link { DisplayName = "about", Source = new Uri("/src/Page1.xaml", UriKind.Relative) });
            pages.Links.Add(new Link { DisplayName = "settings", Source = new Uri("/src/Page2.xaml", UriKind.Relative) });
            pages.Links.Add(new Link { DisplayName = "license", Source = new Uri("/src/Page4.xaml", UriKind.Relative) });
            MenuLinkGroups.Add(pages);
            // Indexing Links[0] depends on the Add calls above having run. Reordering those calls
            // changes which page is shown at startup.
            ContentSource = pages.Links[0].Source;
        }
    }
}

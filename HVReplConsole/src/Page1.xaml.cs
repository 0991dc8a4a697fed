/*
 * Shows the executing assembly's version, prefixed with "v. ", in the page's version text block.
 */
using System.Windows.Controls;
using System.Reflection;

namespace HVReplConsole
{
    /// <summary>
    /// Interaction logic for Page1.xaml
    /// </summary>
    public partial class Page1 : UserControl
    {
        public Page1()
        {
            // Must run first, so that VersionTxt exists before its text is set.
            InitializeComponent();
            System.Version _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionTxt.Text = "v. " + _version;
        }
    }
}

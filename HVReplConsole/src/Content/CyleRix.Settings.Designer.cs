using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace HVReplConsole.Content
{
    class SettingsViewModel
    {
    }
}

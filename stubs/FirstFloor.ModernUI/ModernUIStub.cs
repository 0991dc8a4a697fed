/*
 * Stand-in for the ModernUI.WPF package, which the registry here does not serve; on Windows the
 * console uses the real package. It holds only what the console uses: the property-changed base
 * of the view model, the menu links, a window that shows the page its ContentSource names, a
 * text block for BBCode, the XAML namespace, and the two resource dictionaries that App.xaml merges
 * (Assets/ModernUI.xaml and Assets/ModernUI.Light.xaml, left empty).
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using FirstFloor.ModernUI.Presentation;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]

namespace FirstFloor.ModernUI.Presentation
{
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Link
    {
        public string DisplayName { get; set; }

        public Uri Source { get; set; }
    }

    public class LinkCollection : ObservableCollection<Link>
    {
    }

    public class LinkGroup
    {
        public string DisplayName { get; set; }

        public LinkCollection Links { get; } = new LinkCollection();
    }

    public class LinkGroupCollection : ObservableCollection<LinkGroup>
    {
    }
}

namespace FirstFloor.ModernUI.Windows.Controls
{
    public class ModernWindow : Window
    {
        private Uri _contentSource;

        public LinkGroupCollection MenuLinkGroups { get; } = new LinkGroupCollection();

        /// <summary>
        /// Loads the page that the URI names, such as /src/Page1.xaml, and shows it.
        /// </summary>
        public Uri ContentSource
        {
            get { return _contentSource; }
            set
            {
                _contentSource = value;
                Content = Application.LoadComponent(value);
            }
        }
    }

    public class BBCodeBlock : TextBlock
    {
    }
}

// STAND-IN for the MahApps.Metro window (the MahApps.Metro package is not served here): a plain
// WPF Window under MahApps' name and XAML namespace, so the NLM windows build and open unstyled.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
}

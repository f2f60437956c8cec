/*
 * Code-behind for the settings view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}

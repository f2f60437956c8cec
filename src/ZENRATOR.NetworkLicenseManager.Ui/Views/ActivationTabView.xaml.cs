/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows.Controls;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class ActivationTabView : UserControl
{
    public ActivationTabView()
    {
        InitializeComponent();
    }
}

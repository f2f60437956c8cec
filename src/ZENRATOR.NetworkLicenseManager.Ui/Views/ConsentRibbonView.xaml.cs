/*
 * Code-behind for the consent ribbon control that only loads its markup.
 */
using System.Windows.Controls;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class ConsentRibbonView : UserControl
{
    public ConsentRibbonView()
    {
        InitializeComponent();
    }
}

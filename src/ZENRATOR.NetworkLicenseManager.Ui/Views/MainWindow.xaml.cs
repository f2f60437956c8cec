/*
 * Main window: binds the main view model to the window and the consent ribbon view model to the
 * ribbon control.
 */
using System.Windows;
using System.Windows.Controls;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using MahApps.Metro.Controls;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class MainWindow : MetroWindow
{
    internal MainWindow(MainViewModel viewModel, ConsentRibbonViewModel consentRibbon)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(consentRibbon);

        // Routes the ribbon's settings request to the main view model's settings command.
        consentRibbon.OpenSettings = () => viewModel.ShowSettingsCommand.Execute(null);

        InitializeComponent();
        ViewModel = viewModel;
        DataContext = viewModel;
        ConsentRibbon.DataContext = consentRibbon;
    }

    internal MainViewModel ViewModel { get; }
}

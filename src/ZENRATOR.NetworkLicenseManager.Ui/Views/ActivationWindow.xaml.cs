/*
 * Modal activation window that records the outcome reported through the view model's Completed
 * event and closes itself only on success; a failure leaves it open for another try.
 */
using System.Windows;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using MahApps.Metro.Controls;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class ActivationWindow : MetroWindow
{
    private readonly ActivationTabViewModel _viewModel;

    internal ActivationWindow(ActivationTabViewModel viewModel, ConsentRibbonViewModel consentRibbon)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(consentRibbon);

        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        ConsentRibbon.DataContext = consentRibbon;

        viewModel.Completed += OnCompleted;
        // Unsubscribing on close keeps the view model from holding a reference to this closed
        // window.
        Closed += (_, _) => viewModel.Completed -= OnCompleted;
    }

    public bool ActivationSucceeded { get; private set; }

    private void OnCompleted(object? sender, ActivationCompletedEventArgs e)
    {
        ActivationSucceeded = e.Success;
        if (!e.Success)
        {
            return;
        }

        // Skips Close when the window is not shown, such as when Completed fires outside the
        // dialog's lifetime.
        if (!IsVisible)
        {
            return;
        }

        Close();
    }
}

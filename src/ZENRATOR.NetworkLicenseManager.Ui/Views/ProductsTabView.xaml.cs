/*
 * Code-behind for the products tab that turns row view model events into modal message boxes. When
 * a row card loads, the handlers are attached to the NetworkProductRowViewModel in its data
 * context. They cover release and deactivation confirmations, seat-pool drift, already-released
 * seats, seat-pool errors and deactivation results, and unloading detaches the same set.
 * Confirmation handlers block on a Yes/No box and write the answer into the event args' Confirmed
 * flag, so the code that raised the event sees the choice once the event returns. Two click
 * handlers select a path box's text for the user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace ZENRATOR.NetworkLicenseManager.Ui.Views;

public partial class ProductsTabView : UserControl
{
    public ProductsTabView() => InitializeComponent();

    /// <summary>
    /// Works on whichever TextBox raised the event, so one handler can serve every path box;
    /// setting Handled stops the event from routing further up.
    /// </summary>
    private void OnPathTextBoxDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click to select all
        if (sender is TextBox tb)
        {
            tb.SelectAll();
            tb.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Looks for a sibling TextBox named PathTextBox in the button's parent Grid and selects all of
    /// its text. The name must match the XAML name, and nothing happens if the button's direct
    /// parent is not a Grid or no sibling has that name.
    /// </summary>
    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Parent is not Grid parent) return;

        foreach (var child in parent.Children)
        {
            if (child is TextBox tb && tb.Name == "PathTextBox")
            {
                tb.SelectAll();
                tb.Focus();
                return;
            }
        }
    }

    /// <summary>
    /// Each row card subscribes to its own view model, and cards whose DataContext is not a
    /// NetworkProductRowViewModel are ignored.
    /// </summary>
    private void OnRowCardLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is NetworkProductRowViewModel vm)
        {
            vm.ConfirmReleaseRequested += OnConfirmReleaseRequested;
            vm.DriftDetected += OnDriftDetected;
            vm.NodeAlreadyGone += OnNodeAlreadyGone;
            vm.SeatPoolError += OnSeatPoolError;

            // Wire deactivation prompts + result surfacing
            vm.ConfirmDeactivateRequested += OnConfirmDeactivateRequested;
            vm.DeactivateCompleted += OnDeactivateCompleted;
        }
    }

    /// <summary>
    /// Removes exactly the handlers added on load, so a card that loads again does not get each
    /// prompt twice.
    /// </summary>
    private void OnRowCardUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is NetworkProductRowViewModel vm)
        {
            vm.ConfirmReleaseRequested -= OnConfirmReleaseRequested;
            vm.DriftDetected -= OnDriftDetected;
            vm.NodeAlreadyGone -= OnNodeAlreadyGone;
            vm.SeatPoolError -= OnSeatPoolError;

            // Unwire deactivation handlers
            vm.ConfirmDeactivateRequested -= OnConfirmDeactivateRequested;
            vm.DeactivateCompleted -= OnDeactivateCompleted;
        }
    }

    private void OnConfirmReleaseRequested(object? sender, ConfirmReleaseEventArgs e)
    {
        // Prompt the user
        string message;
        MessageBoxImage icon;

        // The current machine's own seat gets a warning icon and a note that re-activation will be
        // needed; any other seat gets a question icon.
        if (e.IsCurrentMachine)
        {
            message = $"WARNING: This is the current machine's seat ({e.ComputerId}). Releasing it will end your local activation; you'll need to re-activate after.\n\nProceed?";
            icon = MessageBoxImage.Warning;
        }
        else
        {
            message = $"Release seat for {e.ComputerId}?\n\nThis will allow another machine to take this seat. This action cannot be undone.";
            icon = MessageBoxImage.Question;
        }

        // No is the default result, so a stray Enter press does not release the seat.
        var result = MessageBox.Show(
            message,
            "Release seat",
            MessageBoxButton.YesNo,
            icon,
            MessageBoxResult.No);

        // Any answer other than Yes leaves Confirmed false.
        e.Confirmed = result == MessageBoxResult.Yes;
    }

    private void OnDriftDetected(object? sender, SeatPoolDriftEventArgs e)
    {
        // Inform the user about drift
        MessageBox.Show(
            "The seat list changed since you opened it (another process modified the file). The list has been refreshed; try again.",
            "Seat list refreshed",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OnNodeAlreadyGone(object? sender, SeatNodeGoneEventArgs e)
    {
        // Node was already released—tell the user
        MessageBox.Show(
            $"Seat for {e.ComputerId} was already released by another process. The list has been refreshed.",
            "Seat already released",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OnSeatPoolError(object? sender, SeatPoolErrorEventArgs e)
    {
        // Show error to the user
        MessageBox.Show(
            e.ErrorMessage,
            "Seat-pool error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Prompts the user to confirm destructive deactivation.
    /// </summary>
    private void OnConfirmDeactivateRequested(object? sender, ConfirmDeactivateEventArgs e)
    {
        // As with release, No is the default, and the text names the seat-pool file that will be
        // deleted.
        var result = MessageBox.Show(
            $"Deactivate the {e.ProductName} license?\n\n" +
            $"This will RELEASE the license on the server and DELETE the local seat-pool file:\n{e.XmlPath}\n\n" +
            $"The license will be UNUSABLE until it is reactivated, and any seats currently " +
            $"checked out will be lost.\n\nContinue?",
            "Deactivate license",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        e.Confirmed = result == MessageBoxResult.Yes;
    }

    private void OnDeactivateCompleted(object? sender, DeactivateResultEventArgs e)
    {
        // Title and icon follow Success, while the body shows the view model's message unchanged.
        MessageBox.Show(
            e.Message,
            e.Success ? "License deactivated" : "Deactivation failed",
            MessageBoxButton.OK,
            e.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }
}

using System;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

namespace ZENRATOR.NetworkLicenseManager.Ui;

/// <summary>
/// Subscribes to <see cref="ActivationTabViewModel.Completed"/> and
/// translates the outcome into an exit code: 0 when the seat pool was
/// persisted, non-zero otherwise. A failure event after an earlier success
/// does NOT clear the flag, so the exit code reflects whether ANY persist
/// happened during this process lifetime.
/// </summary>
internal sealed class ActivationExitCodeTracker
{
    public const int SeatPoolWrittenExitCode = 0;
    public const int NoSeatPoolExitCode = 1;

    public bool SeatPoolWritten { get; private set; }

    public void OnActivationCompleted(object? sender, ActivationCompletedEventArgs e)
    {
        // Null event args throw here instead of being counted as a failure.
        ArgumentNullException.ThrowIfNull(e);
        // Only a success touches the flag and nothing ever resets it, so a later failure cannot
        // turn the exit code back to 1.
        if (e.Success)
        {
            SeatPoolWritten = true;
        }
    }

    public int ResolveExitCode()
    {
        return SeatPoolWritten ? SeatPoolWrittenExitCode : NoSeatPoolExitCode;
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZENRATOR.NetworkLicenseManager.Ui.Services;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
///     Backs the informational consent ribbon shown when community telemetry is enabled.
///     Show/hide is driven by the persisted dismissal flag; the dismiss and settings-link actions persist
///     state or route through the host window. The dismissal copy version is a constant — bump it when
///     the copy changes materially.
/// </summary>
internal sealed partial class ConsentRibbonViewModel : ObservableObject
{
    /// <summary>The ribbon copy version recorded on dismissal. Bump when the copy changes materially.</summary>
    internal const int CopyVersion = 1;

    private readonly IConsentRibbonStateStore _store;

    /// <summary>
    ///     Routes to the window that owns the ribbon (opens Settings). Set by the view code-behind; left
    ///     null in design/test contexts.
    /// </summary>
    private Action? _openSettings;

    /// <summary>Initialises the backing dismissal-state store.</summary>
    public ConsentRibbonViewModel(IConsentRibbonStateStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        // Visibility is read once, here. Later writes to the store made elsewhere do not reach
        // this instance; only Dismiss changes it afterwards.
        _isVisible = !store.IsDismissed(CopyVersion);
    }

    /// <summary>Routes to the window that owns the ribbon (opens Settings). Null when no route is wired.</summary>
    public Action? OpenSettings
    {
        get => _openSettings;
        set
        {
            // HasSettingsTarget has no backing field, so it needs its own notification.
            // SetProperty returns false for an unchanged value, so it is only raised on a real
            // change.
            if (SetProperty(ref _openSettings, value))
            {
                OnPropertyChanged(nameof(HasSettingsTarget));
            }
        }
    }

    /// <summary>True when a settings route is wired, so the link can enable.</summary>
    public bool HasSettingsTarget => _openSettings is not null;

    /// <summary>Shows or hides the ribbon.</summary>
    [ObservableProperty]
    private bool _isVisible;

    /// <summary>Opens the Settings window.</summary>
    [RelayCommand]
    private void OpenSettingsLink() => _openSettings?.Invoke();

    /// <summary>Records the dismissal for the current copy version and hides the ribbon.</summary>
    [RelayCommand]
    private void Dismiss()
    {
        // The store is written before the ribbon hides, so a throwing store leaves the ribbon
        // visible rather than hidden but not recorded.
        _store.MarkDismissed(CopyVersion);
        IsVisible = false;
    }
}

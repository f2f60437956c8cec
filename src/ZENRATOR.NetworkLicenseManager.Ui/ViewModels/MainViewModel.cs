using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
///     The application shell view model: holds the tab content view models, the window title and
///     the current shell view (Products, Activation or Settings).
/// </summary>
internal sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Window title shown on the title bar, with the product version.</summary>
    public string WindowTitle { get; } = $"ZENRATOR Network License Manager {NwVersionInfo.DisplayVersion}";

    /// <summary>
    ///     Creates the shell and wires tab navigation. The shell opens on the Products view when there is
    ///     already activated inventory, otherwise on the Activation view. A completed
    ///     activation therefore supersedes the Activation tab: the inventory is refreshed and the
    ///     shell moves to Products so the user sees the newly activated/replaced licences.
    /// </summary>
    /// <param name="activation">The Activation tab view model.</param>
    /// <param name="products">The Products tab view model.</param>
    /// <param name="settings">The Settings tab view model.</param>
    public MainViewModel(ActivationTabViewModel activation, ProductsTabViewModel products, SettingsViewModel settings)
    {
        ArgumentNullException.ThrowIfNull(activation);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(settings);

        Activation = activation;
        Products = products;
        Settings = settings;

        // Open on Products when there is activated inventory, otherwise on Activation.
        if (products.IsEmpty)
        {
            // IsEmpty is read once. Inventory that fills in later does not move the shell on its
            // own; only a successful activation or a Show command does.
            CurrentView = ShellView.Activation;
            CurrentViewModel = Activation;
        }
        else
        {
            CurrentView = ShellView.Products;
            CurrentViewModel = Products;
        }

        // Hooked last, after Products and Settings are assigned, because the handler uses both.
        Activation.Completed += OnActivationCompleted;
    }

    /// <summary>The Activation tab ("Activate License" panel) view model.</summary>
    public ActivationTabViewModel Activation { get; }

    /// <summary>The Products tab view model.</summary>
    public ProductsTabViewModel Products { get; }

    /// <summary>The Settings tab view model.</summary>
    public SettingsViewModel Settings { get; }

    /// <summary>The shell view currently shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentViewModel))]
    private ShellView _currentView;

    /// <summary>The view model of the currently shown content pane.</summary>
    [ObservableProperty]
    private ObservableObject _currentViewModel;

    /// <summary>
    ///     Reacts to a terminal activation outcome. On success the inventory (Products tab) is refreshed and the
    ///     shell moves to Products so the replaced/activated licences are shown straight away; on a
    ///     failed activation the current view is left untouched. Subscribed in the constructor.
    /// </summary>
    /// <param name="sender">The event source (the Activation tab view model); unused.</param>
    /// <param name="e">Whether the activation succeeded.</param>
    private void OnActivationCompleted(object? sender, ActivationCompletedEventArgs e)
    {
        // Every attempt, failed or successful, is the Settings view's last activation attempt.
        Settings.RecordActivationAttempt(DateTimeOffset.Now);
        // A failed attempt still has its time recorded above, but it neither refreshes the
        // inventory nor changes the view.
        if (!e.Success)
        {
            return;
        }

        // Refresh starts before the switch, so Products is already reloading when it becomes the
        // current pane.
        Products.RefreshCommand.Execute(null);
        ShowProducts();
    }

    /// <summary>Switches the shell to the Activation view.</summary>
    [RelayCommand]
    private void ShowActivation()
    {
        // Keep the two assignments together. Setting CurrentView also announces CurrentViewModel
        // while it still holds the old pane, and only the next line supplies the new one.
        CurrentView = ShellView.Activation;
        CurrentViewModel = Activation;
    }

    /// <summary>Switches the shell to the Products view.</summary>
    [RelayCommand]
    private void ShowProducts()
    {
        CurrentView = ShellView.Products;
        CurrentViewModel = Products;
    }

    /// <summary>Switches the shell to the Settings view.</summary>
    [RelayCommand]
    private void ShowSettings()
    {
        CurrentView = ShellView.Settings;
        CurrentViewModel = Settings;
    }
}

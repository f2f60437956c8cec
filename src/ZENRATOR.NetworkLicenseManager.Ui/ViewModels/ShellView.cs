namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>The views the main shell can show.</summary>
internal enum ShellView
{
    /// <summary>
    /// Activation is the zero value, so an unset ShellView shows Activation.
    /// </summary>
    Activation,
    Products,
    Settings,
}

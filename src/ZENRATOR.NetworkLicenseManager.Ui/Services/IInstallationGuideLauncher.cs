/*
 * Declares a cancellable asynchronous open operation that yields a boolean result.
 */
namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

public interface IInstallationGuideLauncher
{
    Task<bool> OpenAsync(CancellationToken ct = default);
}

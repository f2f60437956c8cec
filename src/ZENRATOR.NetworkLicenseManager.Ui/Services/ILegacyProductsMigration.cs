namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Imports legacy product/license records into the ProductRegistry.
/// </summary>
public interface ILegacyProductsMigration
{
    /// <summary>
    /// Runs the migration.
    /// </summary>
    void Run();

    /// <summary>
    /// Imports legacy products on demand. Returns the number of newly imported entries.
    /// </summary>
    int Rescan();
}

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Hashes a computer id to a short prefix for telemetry, so the raw id is never sent.
/// </summary>
internal interface IComputerIdHasher
{
    /// <summary>Returns the hash prefix for <paramref name="computerId"/>.</summary>
    string HashPrefix(string computerId);
}

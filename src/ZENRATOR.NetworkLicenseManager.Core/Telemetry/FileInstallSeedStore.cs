using ZENRATOR.Licensing.Transport;

namespace ZENRATOR.NetworkLicenseManager.Core.Telemetry;

/// <summary>
/// Keeps the per-install log seed in <see cref="NwProgramDataPaths.InstallSeedPath"/>, beside the
/// first-contact marker, so a registered install still sends its seed after a restart.
/// </summary>
internal sealed class FileInstallSeedStore : IInstallSeedStore
{
    public string? GetSeedHex()
    {
        try
        {
            // A missing file ends in null. An empty file gives an empty string, and Trim drops a
            // trailing newline.
            return File.ReadAllText(NwProgramDataPaths.InstallSeedPath).Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Writes the seed; when the file cannot be written, <see cref="GetSeedHex"/> stays empty.</summary>
    public void SetSeedHex(string? seedHex)
    {
        try
        {
            // The folder is created first because WriteAllText does not create folders.
            Directory.CreateDirectory(NwProgramDataPaths.Root);
            // A null seed writes an empty file, which reads back as an empty string.
            File.WriteAllText(NwProgramDataPaths.InstallSeedPath, seedHex ?? string.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The lifecycle sees the seed missing and skips first contact.
        }
    }
}

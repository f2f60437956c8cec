using System.Security.Cryptography;
using System.Text;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Pure-C# SHA-256 implementation of <see cref="IComputerIdHasher"/>. Kept
/// in its own file so tests can construct one directly without dragging in
/// any UI infrastructure.
/// </summary>
internal sealed class ComputerIdHasher : IComputerIdHasher
{
    /// <inheritdoc />
    public string HashPrefix(string computerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(computerId);
        // The hash uses the exact UTF-8 bytes, so input case matters. The IDs "PC1" and "pc1" give
        // different prefixes. Five bytes become ten lowercase hex characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(computerId));
        // 5 bytes / 10 hex chars is plenty for "did my install move
        // machines?" comparisons; the diagnostics surface (Settings /
        // Diagnostics tab) copies this blob to the clipboard for support
        // and we don't want a host name to ride along in a screenshot.
        return Convert.ToHexString(bytes, 0, 5).ToLowerInvariant();
    }
}

// STAND-IN for Soraco's QLM licence library (QlmLicenseLib), which is not served here.
// It holds only the members this repository calls. It is a licence-server client, so it
// always refuses: GetLatestVersion throws and never returns a version.
namespace QlmLicenseLib;

public enum EStoreKeysTo { }

public enum EStoreKeysOptions { }

public enum ELicenseEngineLibrary { }

public class QlmLicense
{
    public string GetLatestVersion(
        string webServiceUrl,
        int productId,
        int majorVersion,
        int minorVersion,
        ref string? downloadUrl,
        ref string? notes,
        ref string? serverResponse)
    {
        // Always throws in this stub, unlike the library, which returns the latest version.
        throw new InvalidOperationException(
            $"QLM licence library stand-in: {webServiceUrl} refused the version lookup for product {productId} (no QLM licence library in this build).");
    }
}

/*
 * Holds init-only settings for talking to the license web service. The URL and the encryption key
 * are required and must be set in the object initializer.
 */
using QlmLicenseLib;

namespace ZENRATOR.Qlm.Runtime;

public sealed class QlmCommunicationOptions
{
    public required Uri WebServiceUrl { get; init; }

    public required string CommunicationEncryptionKey { get; init; }

    public bool ValidateOnServer { get; init; }

    public bool PublishAnalytics { get; init; }

    public bool MaxDaysOfflineTimerEnabled { get; init; }

    public bool AllowGenericKeys { get; init; }

    public bool EnableSoapExtension { get; init; } = true;

    /// <summary>
    /// These defaults are raw numbers cast to library enums, so their meaning comes from the
    /// library's enum definitions.
    /// </summary>
    public EStoreKeysTo StoreKeysLocation { get; init; } = (EStoreKeysTo)2;

    public EStoreKeysOptions StoreKeysOptions { get; init; } = (EStoreKeysOptions)1;

    public ELicenseEngineLibrary LicenseEngineLibrary { get; init; } = (ELicenseEngineLibrary)1;

    public int MaxDaysOffline { get; init; } = -1;
}

using ZENRATOR.NetworkLicenseManager.Core.Licensing;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Reads (and idempotently migrates) a seat pool XML.
/// </summary>
internal interface ISeatPoolReader
{
    /// <summary>Reads and idempotently migrates the pool at <paramref name="xmlPath"/>.</summary>
    QlmFloatingLicensesDocument Read(string xmlPath);
}

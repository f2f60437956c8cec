/*
 * Declares an asynchronous way to ask a license web service for the newest version of a product.
 */
namespace ZENRATOR.Qlm.Runtime;

public interface IQlmVersionClient
{
    Task<QlmVersion> GetLatestVersionAsync(
        Uri webServiceUrl,
        int productId,
        int majorVersion,
        int minorVersion,
        CancellationToken cancellationToken = default);
}

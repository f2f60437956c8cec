/*
 * Turns the license library's blocking GetLatestVersion call, which returns its extra outputs
 * through ref parameters, into a task. The call runs on the thread pool, cancellation is checked
 * before and after it, and the outputs are packed into a QlmVersion with blank strings turned into
 * null.
 */
using QlmLicenseLib;

namespace ZENRATOR.Qlm.Runtime;

/// <summary>
/// Wraps QLM <c>GetLatestVersion</c>.
/// </summary>
public sealed class QlmVersionClient : IQlmVersionClient
{
    private readonly QlmLicense _license;

    public QlmVersionClient(QlmLicense license)
    {
        ArgumentNullException.ThrowIfNull(license);

        _license = license;
    }

    public Task<QlmVersion> GetLatestVersionAsync(
        Uri webServiceUrl,
        int productId,
        int majorVersion,
        int minorVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(webServiceUrl);
        // Cancels before any work is queued.
        cancellationToken.ThrowIfCancellationRequested();

        // The library call itself is not interrupted; cancellation is only observed at the checks
        // around it.
        return Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The outputs start as empty strings, so any the call leaves untouched become null
                // below.
                string? downloadUrl = string.Empty;
                string? notes = string.Empty;
                string? serverResponse = string.Empty;

                string version = _license.GetLatestVersion(
                    webServiceUrl.ToString(),
                    productId,
                    majorVersion,
                    minorVersion,
                    ref downloadUrl,
                    ref notes,
                    ref serverResponse);

                // If the token was cancelled during the call, the result is thrown away.
                cancellationToken.ThrowIfCancellationRequested();

                // A null version becomes an empty string, so Version is never null.
                return new QlmVersion(
                    Version: version ?? string.Empty,
                    DownloadUrl: NullIfEmpty(downloadUrl),
                    Notes: NullIfEmpty(notes),
                    ServerResponse: NullIfEmpty(serverResponse));
            },
            cancellationToken);
    }

    /// <summary>
    /// Whitespace-only text also counts as empty, so " " becomes null.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}

namespace ZENRATOR.Licensing.Transport;

/// <summary>
/// Options for <see cref="LogsClient"/> and <see cref="SubmissionBuffer"/>. Bound from configuration section
/// <c>LicensingTransport</c> (host applications map this section in their own config).
/// </summary>
public sealed class LicensingTransportOptions
{
    /// <summary>
    /// Ingestion-worker base URL.
    /// </summary>
    public string BaseAddress { get; set; } = "https://api-public.ingest.example";

    /// <summary>
    /// HTTP client timeout for a single Send/Post call. Default 45s.
    /// </summary>
    public System.TimeSpan HttpTimeout { get; set; } = System.TimeSpan.FromSeconds(45);

    /// <summary>
    /// On-disk root for the event buffer + drain log. See <see cref="SubmissionBuffer"/>.
    /// Host applications SHOULD set this to a directory under their own persistence root so
    /// buffered events survive across process restarts.
    /// </summary>
    public string? BufferDirectory { get; set; }

    /// <summary>
    /// Cap on the drain worker's per-iteration read of buffered event bytes. Default 50 MB.
    /// </summary>
    public long MaxBufferBytes { get; set; } = 50L * 1024L * 1024L;
}

using System.Xml.Linq;

namespace ZENRATOR.NetworkLicenseManager.Core.Licensing;

/// <summary>A seat-pool file as read, with the SHA-256 of its bytes.</summary>
public sealed record SeatPoolSnapshot(string ContentHash, QlmFloatingLicensesDocument Document);

public sealed record SeatPoolReadResult(bool Success, SeatPoolSnapshot? Snapshot, string? ErrorMessage);

public enum MutationFailureReason
{
    None,

    /// <summary>The file changed since the caller read it.</summary>
    ContentHashMismatch,

    /// <summary>The node to remove is no longer in the pool.</summary>
    NodeNotFound,

    /// <summary>The file could not be read or written.</summary>
    IoError,
}

public sealed record SeatPoolMutationResult(bool Success, MutationFailureReason Reason, string? ErrorMessage);

/// <summary>Reads seat pools and releases seats from them, refusing to overwrite a file that changed meanwhile.</summary>
public interface ISeatPoolMutator
{
    Task<SeatPoolReadResult> ReadSnapshotAsync(string xmlPath, CancellationToken ct);

    Task<SeatPoolMutationResult> RemoveNodeAsync(string xmlPath, string computerId, string? expectedHash, CancellationToken ct);
}

internal sealed class SeatPoolMutator : ISeatPoolMutator
{
    /// <summary>
    /// Static, so every instance in this process shares one writer. Other processes are caught only
    /// by the hash check.
    /// </summary>
    private static readonly SemaphoreSlim WriteGate = new(1, 1);

    public async Task<SeatPoolReadResult> ReadSnapshotAsync(string xmlPath, CancellationToken ct) =>
        (await ReadAsync(xmlPath, ct).ConfigureAwait(false)).Result;

    /// <summary>Reads the file once: the snapshot, and the bytes it was taken from (null when the read failed).</summary>
    private static async Task<(SeatPoolReadResult Result, byte[]? Bytes)> ReadAsync(string xmlPath, CancellationToken ct)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(xmlPath, ct).ConfigureAwait(false);
            // The hash and the document come from the same bytes, so a snapshot's hash always
            // describes its document.
            return (new SeatPoolReadResult(true, new SeatPoolSnapshot(SeatPoolXml.Hash(bytes), SeatPoolXml.Parse(bytes)), null), bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return (new SeatPoolReadResult(false, null, $"Could not read the seat-pool file {xmlPath}: {ex.Message}"), null);
        }
    }

    /// <summary>
    /// A null expectedHash skips the change check.
    /// </summary>
    public async Task<SeatPoolMutationResult> RemoveNodeAsync(string xmlPath, string computerId, string? expectedHash, CancellationToken ct)
    {
        // The wait is outside the try, so a cancelled wait does not release a gate it never took.
        await WriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var (read, bytes) = await ReadAsync(xmlPath, ct).ConfigureAwait(false);
            if (read.Snapshot is null)
            {
                return new SeatPoolMutationResult(false, MutationFailureReason.IoError, read.ErrorMessage);
            }

            // Case is ignored because Hash emits lowercase and callers may pass uppercase.
            if (expectedHash is not null && !string.Equals(expectedHash, read.Snapshot.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                return new SeatPoolMutationResult(false, MutationFailureReason.ContentHashMismatch, "The seat-pool file changed since it was read.");
            }

            // Remove the node(s) from the bytes whose hash was checked, so what the model does not hold is kept.
            var xml = XDocument.Load(new MemoryStream(bytes!));
            // Ids match ignoring case, and every matching node is removed, duplicates included. A
            // file with no Nodes element counts as not found.
            var matches = xml.Root?.Element("Nodes")?.Elements("Node")
                .Where(n => string.Equals((string?)n.Attribute("Name"), computerId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (matches is not { Count: > 0 })
            {
                return new SeatPoolMutationResult(false, MutationFailureReason.NodeNotFound, $"No seat for {computerId} is in the pool.");
            }

            matches.Remove();
            // The bytes that were read still hold the hash that was checked. Only the matching
            // nodes differ in what is saved.
            xml.Save(xmlPath);
            return new SeatPoolMutationResult(true, MutationFailureReason.None, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SeatPoolMutationResult(false, MutationFailureReason.IoError, $"Could not write the seat-pool file {xmlPath}: {ex.Message}");
        }
        finally
        {
            WriteGate.Release();
        }
    }
}

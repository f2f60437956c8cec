namespace ZENRATOR.Licensing.Transport;

/// <summary>
/// On-disk buffer of event records under <see cref="LicensingTransportOptions.BufferDirectory"/>:
/// one file per record, named so that name order is capture order, so records survive a restart.
/// Rejected records move to the <c>dead</c> sub-folder, which <see cref="PeekBatch"/> never reads.
/// </summary>
public sealed class SubmissionBuffer
{
    private const string DeadFolderName = "dead";
    private static long _sequence;

    private readonly string _directory;
    private readonly long _maxBufferBytes;

    public SubmissionBuffer(LicensingTransportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _directory = options.BufferDirectory
            ?? throw new ArgumentException("LicensingTransportOptions.BufferDirectory must be set.", nameof(options));
        _maxBufferBytes = options.MaxBufferBytes;
    }

    /// <summary>Writes one record as its own file.</summary>
    public void Append(string recordJson)
    {
        ArgumentNullException.ThrowIfNull(recordJson);
        Directory.CreateDirectory(_directory);
        var name = $"{DateTime.UtcNow.Ticks:D19}-{Interlocked.Increment(ref _sequence):D10}-{Guid.NewGuid():N}";
        var temp = Path.Combine(_directory, name + ".tmp");
        File.WriteAllText(temp, recordJson);
        File.Move(temp, Path.Combine(_directory, name + ".json"));
    }

    /// <summary>Up to <paramref name="max"/> records, oldest first, reading no more than the byte cap.</summary>
    public IReadOnlyList<(string Path, string Json)> PeekBatch(int max)
    {
        var batch = new List<(string Path, string Json)>();
        if (!Directory.Exists(_directory))
        {
            return batch;
        }

        long read = 0;
        foreach (var path in Directory.GetFiles(_directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
        {
            if (batch.Count >= max)
            {
                break;
            }

            var length = new FileInfo(path).Length;
            if (read + length > _maxBufferBytes)
            {
                break;
            }

            read += length;
            batch.Add((path, File.ReadAllText(path)));
        }

        return batch;
    }

    /// <summary>Deletes sent records.</summary>
    public void DeleteFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            File.Delete(path);
        }
    }

    /// <summary>Moves rejected records to the dead-letter folder.</summary>
    public void MoveToDead(IEnumerable<string> paths)
    {
        var dead = Path.Combine(_directory, DeadFolderName);
        Directory.CreateDirectory(dead);
        foreach (var path in paths)
        {
            File.Move(path, Path.Combine(dead, Path.GetFileName(path)), overwrite: true);
        }
    }
}

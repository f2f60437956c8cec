namespace ZENRATOR.NetworkLicenseManager.Core.Licensing;

/// <summary>
/// XmlPath is the path as given to Start, not its full form.
/// </summary>
public sealed class SeatPoolFileChangedEventArgs : EventArgs
{
    public SeatPoolFileChangedEventArgs(string xmlPath) => XmlPath = xmlPath;

    public string XmlPath { get; }
}

/// <summary>Watches one seat-pool file for changes made by others.</summary>
public interface ISeatPoolFileWatcher : IDisposable
{
    event EventHandler<SeatPoolFileChangedEventArgs>? Changed;

    void Start(string xmlPath);

    void Stop();

    /// <summary>
    /// Silences <see cref="Changed"/> while the returned scope is open and for
    /// <paramref name="window"/> after it closes, so the caller's own write is not reported.
    /// </summary>
    IDisposable SuppressForWrite(TimeSpan window);
}

internal sealed class SeatPoolFileWatcher : ISeatPoolFileWatcher
{
    private readonly object _gate = new();
    private FileSystemWatcher? _watcher;
    private string _xmlPath = string.Empty;
    private int _openSuppressions;
    private DateTime _suppressedUntilUtc;

    public event EventHandler<SeatPoolFileChangedEventArgs>? Changed;

    public void Start(string xmlPath)
    {
        // Restarting disposes the earlier watcher, so only one file is ever watched.
        Stop();
        var fullPath = Path.GetFullPath(xmlPath);
        _xmlPath = xmlPath;
        // The filter is the file name, so other files in the folder raise nothing.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName | NotifyFilters.CreationTime,
        };
        // Deleted is not subscribed, so removing the file raises nothing.
        _watcher.Changed += OnFileEvent;
        _watcher.Created += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
    }

    public IDisposable SuppressForWrite(TimeSpan window)
    {
        lock (_gate)
        {
            // A counter, not a flag, so overlapping scopes nest. Events stay silent until every
            // scope has closed and the latest window has passed.
            _openSuppressions++;
        }

        return new Suppression(this, window);
    }

    public void Dispose() => Stop();

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        lock (_gate)
        {
            // The state is checked under the gate, but handlers are invoked outside it so they
            // never run while holding it.
            if (_openSuppressions > 0 || DateTime.UtcNow < _suppressedUntilUtc)
            {
                return;
            }
        }

        // FileSystemWatcher raises this on a thread-pool thread.
        Changed?.Invoke(this, new SeatPoolFileChangedEventArgs(_xmlPath));
    }

    private sealed class Suppression(SeatPoolFileWatcher owner, TimeSpan window) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            lock (owner._gate)
            {
                // Disposing twice decrements the count only once.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                owner._openSuppressions--;
                // The window counts from closing and only ever extends the deadline. Example: a 2
                // s window closed at t holds until t+2. A 0.5 s window closed at t+1 leaves it at
                // t+2.
                var until = DateTime.UtcNow + window;
                if (until > owner._suppressedUntilUtc)
                {
                    owner._suppressedUntilUtc = until;
                }
            }
        }
    }
}

namespace ZENRATOR.Licensing.Transport;

/// <summary>
/// In-memory implementation of <see cref="IInstallSeedStore"/>.
/// Survives within a process lifetime but not across restarts.
/// </summary>
public sealed class InMemoryInstallSeedStore : IInstallSeedStore
{
	// string ref assignment is atomic at the CPU level in .NET, but declaring
	// volatile gives a memory-barrier guarantee that every reader sees the most
	// recent value, which is the right contract for a hot path that's polled on
	// every Send.
	//
	// Lighter than lock-based because reads happen far more often than writes;
	// we don't need to serialise reads against each other.
	private volatile string? _seedHex;

	/// <summary>
	/// Returns null until a seed has been set in this process.
	/// </summary>
	public string? GetSeedHex() => _seedHex;

	/// <summary>
	/// Null is accepted and clears the seed; concurrent writers are not serialised, so the last
	/// write wins.
	/// </summary>
	public void SetSeedHex(string? seedHex) => _seedHex = seedHex;
}

using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="IComputerIdProvider"/>. When the consumer does not
/// register a custom provider, this returns an empty string.
/// </summary>
internal sealed class DefaultEmptyComputerIdProvider : IComputerIdProvider
{
    /// <summary>
    /// Returns the same empty value on every machine, so it cannot tell computers apart.
    /// </summary>
    public string GetComputerId() => string.Empty;
}

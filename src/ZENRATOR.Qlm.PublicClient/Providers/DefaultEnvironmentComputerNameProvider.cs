using System;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Providers;

/// <summary>
/// Internal library-default <see cref="IComputerNameProvider"/>. Returns
/// <see cref="Environment.MachineName"/>.
///
/// This is the only default provider that returns a non-empty value, because the
/// computer name is available from <see cref="Environment.MachineName"/> without
/// consumer-side configuration.
/// </summary>
internal sealed class DefaultEnvironmentComputerNameProvider : IComputerNameProvider
{
    /// <summary>
    /// The null fallback keeps the result a non-null string; an unreadable machine name still
    /// throws from Environment.MachineName.
    /// </summary>
    public string GetComputerName() => Environment.MachineName ?? string.Empty;
}

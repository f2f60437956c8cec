/*
 * Checks which identifier tier the WMI computer ID provider settles on when its hardware,
 * machine-GUID and machine-name sources succeed, come back partial, return null or throw. It also
 * checks that the dependency-injection extension leaves a WMI provider as the resolved
 * IComputerIdProvider, even when another one was registered first.
 */
using Microsoft.Extensions.DependencyInjection;
using ZENRATOR.Qlm.Contracts.Providers;
using ZENRATOR.Qlm.PublicClient.Wmi;
using ZENRATOR.Qlm.PublicClient.Wmi.DependencyInjection;

namespace ZENRATOR.Tests.PublicClient;

public sealed class WmiComputerIdTests
{
    [Fact]
    public void Tiers_fall_from_hardware_to_machine_guid_to_machine_name()
    {
        var warnings = new List<string>();
        // Each provider takes, in order, a hardware string, a machine GUID, a machine name and an
        // optional warning sink. A full three-part hardware string resolves to the hardware tier
        // with no warning.
        var complete = new WmiComputerIdProvider(() => "BB|BIOS|VOL", () => "guid", () => "pc", warnings.Add);
        // An empty middle segment still resolves to the hardware tier, but it raises exactly one
        // warning and yields a different ID.
        var partial = new WmiComputerIdProvider(() => "BB||VOL", () => "guid", () => "pc", warnings.Add);
        var guid = new WmiComputerIdProvider(() => null, () => "guid", () => "pc");
        // A throwing hardware source plus an empty GUID push this provider down to the
        // machine-name tier.
        var name = new WmiComputerIdProvider(() => throw new InvalidOperationException(), () => "", () => "pc");

        Assert.Matches("^[0-9A-F]{20}$", complete.GetComputerId());
        Assert.Equal(ComputerIdTier.WmiHardware, complete.ResolvedTier);
        Assert.Empty(warnings);
        Assert.NotEqual(complete.GetComputerId(), partial.GetComputerId());
        Assert.Single(warnings);
        Assert.Equal(ComputerIdTier.WmiHardware, partial.ResolvedTier);
        // ResolvedTier is only read after GetComputerId has run on that provider.
        guid.GetComputerId();
        Assert.Equal(ComputerIdTier.NativeMachineGuid, guid.ResolvedTier);
        Assert.NotEqual(guid.GetComputerId(), name.GetComputerId());
        Assert.Equal(ComputerIdTier.MachineNameFallback, name.ResolvedTier);
    }

    [Fact]
    public void Registration_replaces_the_default_provider_and_resolves_an_id_here()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IComputerIdProvider>(new FixedId());
        // Registered after FixedId, so resolving the WMI type shows the extension does not defer
        // to the earlier registration.
        services.AddZenratorQlmPublicClientWmiComputerIdProvider();

        var provider = Assert.IsType<WmiComputerIdProvider>(services.BuildServiceProvider().GetRequiredService<IComputerIdProvider>());
        // This runs against the real machine's sources, so only the 20-character uppercase hex
        // shape is checked.
        Assert.Matches("^[0-9A-F]{20}$", provider.GetComputerId());
    }

    private sealed class FixedId : IComputerIdProvider
    {
        public string GetComputerId() => "fixed";
    }
}

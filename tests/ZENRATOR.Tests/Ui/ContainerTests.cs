/*
 * Builds the program's real container through NlmHost and resolves view models, logging,
 * headless-reactivation and migration services, so a missing or unresolvable registration in that
 * graph fails this test.
 */
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Ui.Logging;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

namespace ZENRATOR.Tests.Ui;

public sealed class ContainerTests
{
    [Fact]
    public void The_program_container_resolves_its_whole_graph()
    {
        using var host = new NlmHost();

        Assert.NotNull(host.Get<MainViewModel>());
        Assert.NotNull(host.Get<LogSubmissionLifecycleService>());
        Assert.NotNull(host.Get<SessionHeaderWriter>());
        Assert.NotNull(host.Get<IHeadlessReactivateRunner>());
        Assert.NotNull(host.Get<ILegacyProductsMigration>());
    }
}

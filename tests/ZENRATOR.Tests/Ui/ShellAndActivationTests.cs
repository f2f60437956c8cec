/*
 * Exercises the licence manager's shell and activation tab against an in-process host that
 * supplies view models, a file root and a loopback licence server that records every request. Each
 * test checks the resulting view or input state, and checks the recorded requests to see whether
 * validation reached the server. The cancellation test builds its own host whose licence handler
 * blocks until the test releases it.
 */
using ZENRATOR.NetworkLicenseManager.Core;
using ZENRATOR.NetworkLicenseManager.Ui.Services;
using ZENRATOR.NetworkLicenseManager.Ui.ViewModels;
using ZENRATOR.Tests.Core;

namespace ZENRATOR.Tests.Ui;

public sealed class ShellAndActivationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each fact, so every test gets a fresh host, and
    /// Dispose tears it down afterwards.
    /// </summary>
    private readonly NlmHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public void Shell_opens_on_activation_without_inventory_on_products_with_one_and_navigates()
    {
        // With no activation history the shell opens on the activation view, but once one history
        // entry exists, a MainViewModel resolved afterwards opens on products instead.
        var empty = _host.Get<MainViewModel>();
        Assert.Equal(ShellView.Activation, empty.CurrentView);
        Assert.Same(empty.Activation, empty.CurrentViewModel);

        var pool = _host.File("CivilSiteDesignFloating.xml", CoreTests.PoolXml);
        _host.Get<IActivationHistoryStore>().Add(new ActivationHistoryEntry(pool, 2, "Civil Site Design", 27, 1, DateTimeOffset.Now));
        var shell = _host.Get<MainViewModel>();
        Assert.Equal(ShellView.Products, shell.CurrentView);
        Assert.Same(shell.Products, shell.CurrentViewModel);

        shell.ShowSettingsCommand.Execute(null);
        Assert.Same(shell.Settings, shell.CurrentViewModel);
        shell.ShowActivationCommand.Execute(null);
        Assert.Equal(ShellView.Activation, shell.CurrentView);
        shell.ShowProductsCommand.Execute(null);
        Assert.Same(shell.Products, shell.CurrentViewModel);
    }

    [Fact]
    public async Task Short_input_is_refused_before_any_server_call()
    {
        var tab = _host.Get<ActivationTabViewModel>();

        // These 11 characters fall far short of the 26 the message asks for, so the state is
        // TooShort before any validation, and validating turns it Invalid without a request.
        tab.Input = "ABCDE-12345";
        Assert.Equal(InputState.TooShort, tab.State);
        Assert.True(tab.ShowClearAffordance);

        var result = await tab.ValidateAsync();
        Assert.False(result.IsValid);
        Assert.Equal(InputState.Invalid, tab.State);
        Assert.StartsWith("Enter a 26-character activation key", tab.ValidationMessage);
        tab.ClearInputCommand.Execute(null);
        Assert.Equal(InputState.Empty, tab.State);
        Assert.Empty(_host.LicenceServer.Requests);
    }

    [Fact]
    public async Task Seat_pool_xml_without_a_key_is_refused()
    {
        var tab = _host.Get<ActivationTabViewModel>();
        // Stripping the ActivationKey element leaves a pool file with no embedded key; the input
        // is its path, so Kind is Path and the refusal happens locally.
        tab.Input = _host.File("NoKey.xml", CoreTests.PoolXml.Replace("<ActivationKey>AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F</ActivationKey>", ""));

        var result = await tab.ValidateAsync();

        Assert.False(result.IsValid);
        Assert.Equal(InputKind.Path, tab.Kind);
        Assert.Equal("That XML does not carry an embedded activation key. Use a key directly instead.", tab.ValidationMessage);
        Assert.Empty(_host.LicenceServer.Requests);
    }

    [Fact]
    public async Task Full_key_refused_by_the_server_is_invalid_with_its_message_and_cannot_activate()
    {
        var tab = _host.Get<ActivationTabViewModel>();
        tab.OutputDirectory = _host.Root;
        tab.Input = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F";
        Assert.Equal(InputState.Ready, tab.State);

        var result = await tab.ValidateAsync();

        Assert.False(result.IsValid);
        Assert.Equal(InputState.Invalid, tab.State);
        Assert.Equal(LoopbackServer.RefusalMessage, tab.ValidationMessage);
        Assert.True(tab.HasValidationDetail);
        Assert.False(tab.ActivateCommand.CanExecute(null));
        var request = _host.LicenceServer.Requests.First();
        // The body carries the key with its dashes removed, so AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F is
        // sent as 26 letters.
        Assert.Contains("\"activationKey\":\"AAAAABBBBBCCCCCDDDDDEEEEEF\"", request.Body);
        // The session header must match the id held by the host's NwSessionContext.
        Assert.Equal(_host.Get<NwSessionContext>().SessionId, request.Headers["X-ZENRATOR-Session-Id"]);
    }

    [Fact]
    public async Task Clearing_the_input_while_its_key_is_being_validated_leaves_the_box_empty()
    {
        var answer = new TaskCompletionSource();
        // The handler waits on answer, holding validation in the Validating state while the input
        // is cleared and the token cancelled.
        using var host = new NlmHost(licence: r => { answer.Task.Wait(); return LoopbackServer.Refuse(r); });
        var tab = host.Get<ActivationTabViewModel>();
        using var cancel = new CancellationTokenSource();
        tab.Input = "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-F";
        var validation = tab.ValidateAsync(cancel.Token);
        Assert.Equal(InputState.Validating, tab.State);

        // Because the input is cleared before cancelling, the final Empty assertion shows that the
        // cancelled validation does not overwrite the cleared state.
        tab.Input = "";
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => validation);
        // Releasing the handler lets the blocked server call finish before the host is disposed.
        answer.SetResult();

        Assert.Equal(InputState.Empty, tab.State);
    }
}

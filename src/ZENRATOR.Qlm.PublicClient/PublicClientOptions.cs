using ZENRATOR.Qlm.PublicClient.Auth;

namespace ZENRATOR.Qlm.PublicClient;

/// <summary>Where <see cref="IQlmPublicClient.PublishAnalyticsAsync"/> sends its events.</summary>
public enum AnalyticsRouting
{
    /// <summary>Hand each event to the registered <see cref="Telemetry.IAnalyticsEmitter"/>.</summary>
    Emitter,

    /// <summary>Drop analytics events.</summary>
    NoOp,
}

/// <summary>Options of the public client, set once by <c>AddZenratorQlmPublicClient</c>.</summary>
public sealed class PublicClientOptions
{
    /// <summary>The licence server address used when neither the options nor the environment name one.</summary>
    public static Uri Default { get; } = new("https://api-public.qlm.example/");

    /// <summary>The licence server address; null falls back to the environment, then <see cref="Default"/>.</summary>
    public Uri? BaseAddress { get; set; }

    /// <summary>The transport authenticator (UseEncryptionKey or UseLicensingHmac).</summary>
    public ITransportAuthenticator? Authenticator { get; set; }

    /// <summary>
    /// Defaults to Emitter, so events go to the registered emitter unless NoOp is chosen.
    /// StampLegacyLmVersion below defaults to false, the same value the header handler uses when it
    /// gets no options.
    /// </summary>
    public AnalyticsRouting AnalyticsRouting { get; set; } = AnalyticsRouting.Emitter;

    /// <summary>Also stamp the QLM version under its legacy header name.</summary>
    public bool StampLegacyLmVersion { get; set; }
}

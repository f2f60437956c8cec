namespace ZENRATOR.NetworkLicenseManager.Ui;

/// <summary>
/// State pushed by the hosting repository (acad-zenrator-ribbon) into the embedded NLM activation
/// flow. Drives the modal seed values and the per-run host correlation value. The ribbon owns
/// when and why the activation dialog opens; this record owns what the dialog needs to know
/// about the request that triggered it.
/// </summary>
public sealed record ActivationContext(
    string ProductName,
    int MajorVersion,
    string? SuggestedKey = null,
    string? TargetXmlPath = null,
    string? SessionId = null);

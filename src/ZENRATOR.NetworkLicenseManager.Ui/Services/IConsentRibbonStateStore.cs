namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Persists whether the consent ribbon was dismissed, per copy version.
/// </summary>
internal interface IConsentRibbonStateStore
{
    /// <summary>True iff a previous Dismiss recorded the given copy version.</summary>
    bool IsDismissed(int copyVersion);

    /// <summary>Records a user Dismiss against the given copy version.</summary>
    void MarkDismissed(int copyVersion);
}

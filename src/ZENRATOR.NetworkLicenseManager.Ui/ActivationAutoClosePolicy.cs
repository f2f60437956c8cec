using System;

namespace ZENRATOR.NetworkLicenseManager.Ui;

// Shared policy for when the activation window closes itself. The decision is
// a pure function of (success outcome, launch mode), so every activation entry
// point can enforce the same rule.
//
// The close predicate is a positive allow-list:
//
//     success && launchMode == LmLaunchedMode
//
// Any other launch mode, including ones added later, does not close on its
// own. Failure outcomes never auto-close, so the diagnostics shown to the user
// stay visible.
internal static class ActivationAutoClosePolicy
{
    /// <summary>
    /// Callers must pass this exact text, since nothing trims or lowercases it first.
    /// </summary>
    internal const string LmLaunchedMode = "lm-launched";

    internal static bool ShouldAutoCloseOnSuccess(bool success, string launchMode)
    {
        // Ordinal comparison is case-sensitive, so "LM-Launched", null or empty modes all keep the
        // window open.
        return success && string.Equals(launchMode, LmLaunchedMode, StringComparison.Ordinal);
    }
}

/*
 * Enumerates six input states, from empty through validating to valid or invalid.
 */
namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

internal enum InputState
{
    Empty,
    TooShort,
    Ready,
    Validating,
    Valid,
    Invalid,
}

/*
 * Enumerates four input classifications: empty, key, path or invalid.
 */
namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

internal enum InputKind
{
    Empty,
    Key,
    Path,
    Invalid,
}

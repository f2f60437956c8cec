/*
 * Declares three seat-pool file-selection operations, each returning a nullable path string.
 */
namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

internal interface IFilePickerService
{
    string? PickSeatPoolSavePath(string suggestedFileName);
    string? PickSeatPoolSaveFolder(string? initialFolder);
    string? PickSeatPoolOpenPath();
}

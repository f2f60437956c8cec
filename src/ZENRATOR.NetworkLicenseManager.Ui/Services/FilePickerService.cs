using System.IO;

using Microsoft.Win32;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Thin wrapper over <see cref="SaveFileDialog"/> / <see cref="OpenFileDialog"/>. Seat-Pool-specific
/// filter strings stay here so the code-behind doesn't repeat them. The save dialog pre-names the
/// file with the suggested name (or <c>QlmFloatingLicenses.xml</c>) and enables overwrite confirmation.
/// </summary>
internal sealed class FilePickerService : IFilePickerService
{
    private const string XmlFilter = "QLM floating-license files (*.xml)|*.xml|All files (*.*)|*.*";

    /// <inheritdoc cref="IFilePickerService.PickSeatPoolSavePath"/>
    public string? PickSeatPoolSavePath(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            Filter = XmlFilter,
            DefaultExt = ".xml",
            AddExtension = true,
            FileName = suggestedFileName ?? "QlmFloatingLicenses.xml",
            OverwritePrompt = true,
        };
        // ShowDialog returns bool?; a false or null result (cancelled or closed) both map to null.
        return dialog.ShowDialog() is true ? dialog.FileName : null;
    }

    /// <inheritdoc cref="IFilePickerService.PickSeatPoolSaveFolder"/>
    public string? PickSeatPoolSaveFolder(string? initialFolder)
    {
        // Folder-selection dialog (not the standard save dialog): the caller picks the
        // DIRECTORY and names the file inside it itself.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose seat-pool save folder",
        };
        // A missing or blank folder is ignored, leaving the dialog's own starting location.
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }
        return dialog.ShowDialog() is true ? dialog.FolderName : null;
    }

    /// <inheritdoc cref="IFilePickerService.PickSeatPoolOpenPath"/>
    public string? PickSeatPoolOpenPath()
    {
        // CheckFileExists makes the dialog reject a typed name for a file that does not exist.
        var dialog = new OpenFileDialog
        {
            Filter = XmlFilter,
            DefaultExt = ".xml",
            CheckFileExists = true,
        };
        return dialog.ShowDialog() is true ? dialog.FileName : null;
    }
}

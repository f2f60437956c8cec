namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

public interface IActivationHistoryStore
{
    IReadOnlyList<ActivationHistoryEntry> GetAll();

    /// <summary>
    /// Entries are later removed by XmlPath, so that path identifies an entry.
    /// </summary>
    void Add(ActivationHistoryEntry entry);

    /// <summary>
    /// Removes the entry whose XmlPath matches the argument.
    /// </summary>
    void Remove(string xmlPath);
}

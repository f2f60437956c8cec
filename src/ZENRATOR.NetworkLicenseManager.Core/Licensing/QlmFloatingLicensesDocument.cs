using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ZENRATOR.NetworkLicenseManager.Core.Licensing;

/// <summary>A seat-pool XML: the floating licence's key, version and the seats (nodes) in use.</summary>
[XmlRoot("QlmFloatingLicenses")]
public sealed class QlmFloatingLicensesDocument
{
    /// <summary>
    /// Deactivation refuses a pool whose key is empty or whitespace.
    /// </summary>
    public string? ActivationKey { get; set; }

    /// <summary>The ComputerKey the floating activation returned.</summary>
    public string? ComputerKey { get; set; }

    /// <summary>
    /// With no Xml attributes, these map to elements named after the properties.
    /// </summary>
    public int MajorVersion { get; set; }

    public int MinorVersion { get; set; }

    [XmlArray("Nodes")]
    [XmlArrayItem("Node")]
    public QlmFloatingLicensesNode[]? Nodes { get; set; }
}

/// <summary>One seat of the pool.</summary>
public sealed class QlmFloatingLicensesNode
{
    /// <summary>The computer id holding the seat.</summary>
    [XmlAttribute]
    public string? Name { get; set; }

    /// <summary>
    /// Kept as text. Activation writes it in round-trip "O" form.
    /// </summary>
    [XmlAttribute]
    public string? ActivationDate { get; set; }

    /// <summary><c>True</c> when the seat is checked out offline.</summary>
    [XmlAttribute]
    public string? Offline { get; set; }
}

/// <summary>Reads and writes seat-pool files.</summary>
internal static class SeatPoolXml
{
    /// <summary>
    /// Built once for the type and shared by every read and write.
    /// </summary>
    private static readonly XmlSerializer Serializer = new(typeof(QlmFloatingLicensesDocument));

    internal static QlmFloatingLicensesDocument Parse(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // A null result throws the same exception type as malformed XML, so callers can catch both
        // with one filter.
        return Serializer.Deserialize(stream) as QlmFloatingLicensesDocument
            ?? throw new InvalidOperationException("The seat-pool file holds no document.");
    }

    /// <summary>
    /// Lowercase hex of SHA-256, 64 characters. Comparisons elsewhere ignore case.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    internal static void Write(string path, QlmFloatingLicensesDocument document)
    {
        // The full path is resolved first, so a bare file name creates nothing. A root path has no
        // folder and skips creation.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // The document is serialized to memory first, so a serializer failure leaves the existing
        // file untouched.
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, document);
        File.WriteAllBytes(path, stream.ToArray());
    }
}

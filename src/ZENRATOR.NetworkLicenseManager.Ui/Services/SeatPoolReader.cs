/*
 * Deserializes a floating-license XML file into a QlmFloatingLicensesDocument, turning failures
 * into FileNotFoundException or InvalidOperationException; every Read call reuses one static
 * serializer.
 */
using System;
using System.IO;
using System.Xml.Serialization;

using ZENRATOR.NetworkLicenseManager.Core.Licensing;

namespace ZENRATOR.NetworkLicenseManager.Ui.Services;

/// <summary>
/// Loads <c>QlmFloatingLicenses.xml</c> without schema validation. Shares one
/// <see cref="XmlSerializer"/> across calls per serializer-construction caution.
/// </summary>
internal sealed class SeatPoolReader : ISeatPoolReader
{
    private static readonly XmlSerializer Serializer = new(typeof(QlmFloatingLicensesDocument));

    /// <inheritdoc cref="ISeatPoolReader.Read"/>
    public QlmFloatingLicensesDocument Read(string xmlPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xmlPath);
        if (!File.Exists(xmlPath))
        {
            throw new FileNotFoundException($"Seat pool file not found: {xmlPath}", xmlPath);
        }

        // FileShare.ReadWrite lets the read proceed while another process holds the file open for
        // writing.
        using var stream = new FileStream(xmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        try
        {
            if (Serializer.Deserialize(stream) is QlmFloatingLicensesDocument doc)
            {
                return doc;
            }
        }
        catch (InvalidOperationException ex)
        {
            // Parse errors surface as InvalidOperationException; rewrapping keeps that type but
            // adds a readable message and keeps the original as the inner exception.
            throw new InvalidOperationException(
                $"File is not a valid QlmFloatingLicenses document: {ex.Message}", ex);
        }

        // Reached when deserialization yields null or a non-document object.
        throw new InvalidOperationException($"File deserialized to a null document: {xmlPath}");
    }
}

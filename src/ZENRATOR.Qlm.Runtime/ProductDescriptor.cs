/*
 * An immutable description of a licensed product, with a default version string.
 */
namespace ZENRATOR.Qlm.Runtime;

public sealed record ProductDescriptor(
    int ProductId,
    string Name,
    string PublicKey,
    string RsaPublicKey,
    string ProductGuid,
    string Version = "6.0.00");

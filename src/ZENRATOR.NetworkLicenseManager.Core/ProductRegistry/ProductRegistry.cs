/*
 * Holds the products the activator can work with and looks them up by numeric id, by seat-pool
 * file prefix or by display name. Each lookup is a linear scan of one fixed five-entry table that
 * returns the first match, or false with a null descriptor.
 */
using System.Diagnostics.CodeAnalysis;

namespace ZENRATOR.NetworkLicenseManager.ProductRegistry;

/// <summary>A product the NLM can activate; seat pools are named <c>{ProductKeyPrefix}Floating.xml</c>.</summary>
public sealed record ProductDescriptor(int ProductID, string ProductName, string ProductKeyPrefix);

/// <summary>Looks up the products the NLM knows.</summary>
public interface IProductRegistry
{
    /// <summary>
    /// On true the descriptor is set. On false it may be null, which MaybeNullWhen tells the
    /// compiler's flow analysis.
    /// </summary>
    bool TryGetByProductId(int productId, [MaybeNullWhen(false)] out ProductDescriptor descriptor);

    bool TryGetByProductKeyPrefix(string prefix, [MaybeNullWhen(false)] out ProductDescriptor descriptor);

    bool TryGetByName(string productName, [MaybeNullWhen(false)] out ProductDescriptor descriptor);
}

/// <summary>The ZENRATOR network-licensed products.</summary>
internal sealed class DefaultProductRegistry : IProductRegistry
{
    /// <summary>
    /// The ids skip 3, so TryGetByProductId(3) returns false with a null descriptor.
    /// </summary>
    private static readonly ProductDescriptor[] Products =
    {
        new(1, "Stringer ASPEC", "StringerASPEC"),
        new(2, "Civil Site Design", "CivilSiteDesign"),
        new(4, "Stringer Topo", "StringerTopo"),
        new(5, "Corridor EZ", "CorridorEZ"),
        new(6, "Site Leveller", "SiteLeveller"),
    };

    public bool TryGetByProductId(int productId, [MaybeNullWhen(false)] out ProductDescriptor descriptor) =>
        (descriptor = Products.FirstOrDefault(p => p.ProductID == productId)) is not null;

    /// <summary>
    /// The compare is ordinal and ignores case, so an all-lowercase prefix still finds its entry.
    /// </summary>
    public bool TryGetByProductKeyPrefix(string prefix, [MaybeNullWhen(false)] out ProductDescriptor descriptor) =>
        (descriptor = Products.FirstOrDefault(p => string.Equals(p.ProductKeyPrefix, prefix, StringComparison.OrdinalIgnoreCase))) is not null;

    /// <summary>
    /// The name is trimmed before the case-insensitive compare, so padded input still matches. A
    /// null name stays null after ?.Trim() and equals no entry, since every listed name is
    /// non-null.
    /// </summary>
    public bool TryGetByName(string productName, [MaybeNullWhen(false)] out ProductDescriptor descriptor) =>
        (descriptor = Products.FirstOrDefault(p => string.Equals(p.ProductName, productName?.Trim(), StringComparison.OrdinalIgnoreCase))) is not null;
}

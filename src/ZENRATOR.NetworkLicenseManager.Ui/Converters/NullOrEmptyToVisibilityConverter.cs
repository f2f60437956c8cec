using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZENRATOR.NetworkLicenseManager.Ui.Converters;

/// <summary>
/// Maps a string property to <see cref="Visibility"/> — collapsed when the string is
/// null/whitespace, visible otherwise; a converter parameter of "Inverse" flips the polarity.
/// Backs the Network row's <see cref="ViewModels.NetworkProductRowViewModel.SeatsStatusMessage"/>
/// text (visible only when there is status text) and related text-driven visibility.
/// </summary>
internal sealed class NullOrEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>Singleton the row DataTemplate references via StaticResource — keeps the converter alive app-wide.</summary>
    public static NullOrEmptyToVisibilityConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value casts to null and counts as empty, so it collapses like
        // whitespace-only text.
        bool isEmpty = string.IsNullOrWhiteSpace(value as string);
        // The parameter matches "Inverse" in any case. Any other text or a non-string parameter
        // keeps normal polarity.
        bool isInverse = parameter is string param &&
            string.Equals(param, "Inverse", StringComparison.OrdinalIgnoreCase);

        // XOR: when inverse is NOT set, empty string → Collapsed, non-empty → Visible. With
        // inverse set, the polarities flip.
        return (isEmpty ^ isInverse) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// One-way only, so a TwoWay binding through this converter throws when it writes back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

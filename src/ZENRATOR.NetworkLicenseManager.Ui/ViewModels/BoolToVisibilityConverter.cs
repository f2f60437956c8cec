/*
 * Maps a bound value to WPF visibility through one shared instance, and supports conversion in one
 * direction only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
///     Converts true to <see cref="Visibility.Visible" /> and false to <see cref="Visibility.Collapsed" />.
/// </summary>
internal sealed class BoolToVisibilityConverter : IValueConverter
{
    public static BoolToVisibilityConverter Instance { get; } = new();

    /// <summary>
    /// Only a boxed true gives Visible; false, null or any non-bool value gives Collapsed, so the
    /// element takes no layout space.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This always throws, so the converter fits only one-way bindings.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

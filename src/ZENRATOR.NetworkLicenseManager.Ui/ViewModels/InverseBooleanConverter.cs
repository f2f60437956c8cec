using System.Globalization;
using System.Windows.Data;

namespace ZENRATOR.NetworkLicenseManager.Ui.ViewModels;

/// <summary>
///     Converts true to false and false to true, used to disable controls while an operation runs.
/// </summary>
internal sealed class InverseBooleanConverter : IValueConverter
{
    public static InverseBooleanConverter Instance { get; } = new();

    /// <summary>
    /// Null or a non-bool value yields true, leaving the control enabled.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;

    /// <summary>
    /// Only a boxed false maps back to true.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is false;
}

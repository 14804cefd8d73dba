/*
 * Two WPF converters: one checks whether a bound int equals the parameter, for radio buttons, and
 * the other negates a bool in both directions.
 */
using System.Globalization;
using System.Windows.Data;

namespace VPrinter.Viewer;

/// <summary>値と ConverterParameter の整数が一致するか。ラジオボタンの IsChecked バインド用。
/// ConverterParameter は文字列で渡るので、int に変換して比べる。</summary>
public sealed class IntEqualsConverter : IValueConverter
{
    /// <summary>
    /// A value that is not an int, or a parameter that is null or not numeric, gives false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is int current
        && int.TryParse(parameter?.ToString(), out int tag)
        && current == tag;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a check writes the tag back. An uncheck returns DoNothing, so a button being
        // cleared doesn't overwrite the value set by the newly checked one.
        if (value is bool on && on && int.TryParse(parameter?.ToString(), out int tag)) return tag;
        return Binding.DoNothing;
    }
}

/// <summary>bool の反転（入力欄の無効化用）。</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a bool converts to false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && !b;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && !b;
}

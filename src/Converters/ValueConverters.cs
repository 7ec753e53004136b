/*
 * WPF binding converters that turn bound values into Visibility or header text. Every ConvertBack
 * throws NotSupportedException, so none of them works in a two-way binding. Two of them map null
 * against non-null in opposite directions. One maps a boolean, with optional inversion. One
 * formats a DateTime day through the localization helper. One matches a value's string form
 * against a comma-separated parameter list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PhotoDriveViewer.Converters;

public sealed class NullToCollapsedConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class NullToVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) =>
        value is null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts as set, so null, false or any non-bool value gives Collapsed
        // unless Invert flips it.
        var flag = value is true;
        if (Invert)
        {
            flag = !flag;
        }

        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A day section's date as its header text.</summary>
public sealed class DayHeaderConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime day ? PhotoDriveViewer.Localization.Loc.FormatDay(day) : "";

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Visible when the value's name is one of the comma-separated names in the parameter.</summary>
public sealed class NameToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // TrimEntries lets the parameter be written as "Photos, Videos" with spaces. A null or
        // non-string parameter splits into one empty name.
        var names = (parameter as string ?? "").Split(',', StringSplitOptions.TrimEntries);
        var match = value is not null && names.Contains(value.ToString());
        // Visible when match and Invert differ. For example, value Photos with parameter
        // "Photos,Videos" matches, so it is Visible, or Collapsed when Invert is set.
        return match != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

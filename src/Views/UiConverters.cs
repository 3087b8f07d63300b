/*
 * Four one-way WPF converters that map bound values to Visibility: plain and inverted booleans, a
 * has-content test and an is-zero test. Each ConvertBack throws NotSupportedException, so they
 * suit only one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SelleLix.RevitPlugin.Views
{
    // Shared ValueConverters used across every SelleLix panel.
    // Add new converters here rather than re-inventing per-window.

    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Visible; false, null or any non-bool collapses.
        /// </summary>
        public object Convert(object value, System.Type t, object p, CultureInfo c)
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Anything not exactly true shows, so null or a non-bool yields Visible.
        /// </summary>
        public object Convert(object value, System.Type t, object p, CultureInfo c)
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>Visible when value is an int > 0, a non-empty string, or any other non-null value.</summary>
    public class CountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, System.Type t, object p, CultureInfo c)
        {
            // Negative ints collapse too: -3 gives Collapsed, 5 gives Visible. A long or double is
            // not matched here and falls through to the null check, so 0L shows.
            if (value is int n) return n > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (value is string s) return string.IsNullOrEmpty(s) ? Visibility.Collapsed : Visibility.Visible;
            return value == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }

    /// <summary>Visible when value is an int == 0 (empty state).</summary>
    public class ZeroCountToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null and a long 0 both collapse, so this is not the exact inverse of the count
        /// converter.
        /// </summary>
        public object Convert(object value, System.Type t, object p, CultureInfo c)
            => value is int n && n == 0 ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, System.Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}

/*
 * Gives every screen access to the shared DataStore and its ApiClient, and supplies static
 * builders for the recurring WPF elements: cards, headings, scrolling pages, value tiles, grid
 * columns, buttons and wrap panels, styled from resources looked up through Ui. Subclasses
 * implement RefreshAsync and can run API calls through Try, which reports an ApiException through
 * Ui.Error. HexBrushConverter backs the colored status column built by BadgeCol.
 */
using System.Windows;
using System.Windows.Controls;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>Gemeinsame Grundlage aller Bildschirme.</summary>
public abstract class ViewBase : UserControl, IView
{
    protected DataStore Store { get; }
    protected ApiClient Api => Store.Api;
    /// <summary>
    /// This is null when the application's main window is not a MainWindow.
    /// </summary>
    protected MainWindow? Main => System.Windows.Application.Current.MainWindow as MainWindow;

    protected ViewBase(DataStore store) { Store = store; }

    public abstract Task RefreshAsync();

    /// <summary>
    /// Returns false after showing the message of an ApiException; any other exception type
    /// propagates to the caller.
    /// </summary>
    protected static async Task<bool> Try(Func<Task> action)
    {
        try { await action(); return true; }
        catch (ApiException ex) { Ui.Error(ex.Message); return false; }
    }

    protected static Border Card(UIElement content, double maxWidth = double.PositiveInfinity)
        => new() { Style = Ui.St("Card"), Child = content, MaxWidth = maxWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch };

    protected static TextBlock H1(string t) => new() { Text = t, Style = Ui.St("H1") };
    protected static TextBlock H2(string t) => new() { Text = t, Style = Ui.St("H2") };
    protected static TextBlock Dim(string t, double top = 0)
        => new() { Text = t, Style = Ui.St("DimText"), Margin = new Thickness(0, top, 0, 8) };

    protected static ScrollViewer Page(StackPanel content)
    {
        // Sets the margin on the passed panel itself before wrapping it; horizontal scrolling is
        // disabled.
        content.Margin = new Thickness(26, 22, 26, 26);
        return new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    protected static Border Tile(string value, string label, string? color = null)
    {
        var sp = new StackPanel();
        // Without a color the value uses the Ink resource; otherwise Ui.Brush builds a brush from
        // the given string.
        sp.Children.Add(new TextBlock { Text = value, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Foreground = color != null ? Ui.Brush(color) : Ui.Res("Ink") });
        sp.Children.Add(new TextBlock { Text = label, Style = Ui.St("DimText") });
        return new Border { Style = Ui.St("Card"), Child = sp, Margin = new Thickness(0, 0, 12, 12),
            MinWidth = 150, Padding = new Thickness(16, 12, 16, 12) };
    }

    protected static DataGridTextColumn Col(string header, string path, double width = double.NaN, bool star = false)
    {
        var c = new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) };
        // star takes precedence over width; with neither, the default NaN leaves the column's own
        // width sizing in place.
        if (star) c.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        else if (!double.IsNaN(width)) c.Width = new DataGridLength(width);
        // Cell text stays on one line, is cut off with an ellipsis and is vertically centered.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        c.ElementStyle = style;
        return c;
    }

    /// <summary>Statuspille mit eigener Farbe pro Zeile.</summary>
    protected static DataGridTemplateColumn BadgeCol(string header, string textPath, string colorPath, double width = 120)
    {
        // The template is built with FrameworkElementFactory, so each row gets its own border
        // whose background comes from colorPath through HexBrushConverter and whose white text
        // comes from textPath.
        var border = new System.Windows.FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 1, 8, 1));
        border.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        border.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding(colorPath) { Converter = new HexBrushConverter() });
        var label = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(textPath));
        label.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
        label.SetValue(TextBlock.FontSizeProperty, 12.0);
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        border.AppendChild(label);
        return new DataGridTemplateColumn { Header = header, Width = new DataGridLength(width),
            CellTemplate = new DataTemplate { VisualTree = border } };
    }

    protected static Button Btn(string text, RoutedEventHandler click, string style = "")
    {
        var b = new Button { Content = text };
        // An empty style name keeps the default button style.
        if (style != "") b.Style = Ui.St(style);
        b.Click += click;
        return b;
    }

    protected static WrapPanel Wrap(params UIElement[] items)
    {
        var w = new WrapPanel();
        foreach (var i in items) w.Children.Add(i);
        return w;
    }
}

/// <summary>Texte wie "#EEE5CC" als Farbe, sonst Grau.</summary>
public sealed class HexBrushConverter : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// Any value that is not a string starting with "#", including null, becomes gray.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is string s && s.StartsWith("#") ? Ui.Brush(s) : System.Windows.Media.Brushes.Gray;
    /// <summary>
    /// Conversion is one-way; values are never written back to the source.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => System.Windows.Data.Binding.DoNothing;
}

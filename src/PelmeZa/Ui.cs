/*
 * Provides shared WPF building blocks: lookups of application styles and brushes, message boxes
 * with a fixed caption, and dialogs built in code for text entry and sharing. Prompt and Share
 * build their layouts from Row and NewDialog, so both get the same width rules, owner and
 * background. The lookups expect the keys "Sec", "Label", "H2", "DimText" and "Bg" to exist in
 * application resources.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelmeZa;

/// <summary>Kleine Helfer für Oberfläche und Meldungen, die alle Fenster teilen.</summary>
public static class Ui
{
    /// <summary>
    /// Both lookups search application resources and cast the result, so a missing key or a
    /// resource of another type throws rather than returning null.
    /// </summary>
    public static Style St(string key) => (Style)Application.Current.FindResource(key);
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
    /// <summary>
    /// Parses a color string such as "#1E88E5" into a brush; Badge passes its color argument
    /// through here.
    /// </summary>
    public static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    public static void Error(string text) =>
        MessageBox.Show(text, "PelmeZa", MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Info(string text) =>
        MessageBox.Show(text, "PelmeZa", MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirm(string text) =>
        MessageBox.Show(text, "PelmeZa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Fragt einen Text ab (null = abgebrochen).</summary>
    public static string? Prompt(string text, string value = "", bool required = true)
    {
        // Width is fixed at 440 while the height follows the content.
        var w = NewDialog("PelmeZa", 440);
        var box = new TextBox { Text = value, Padding = new Thickness(6, 4, 6, 4) };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90 };
        ok.Click += (_, _) =>
        {
            // Required input is checked on the trimmed text, so whitespace-only input keeps the
            // dialog open and refocuses the box; the returned text itself is not trimmed.
            if (required && box.Text.Trim() == "") { box.Focus(); return; }
            w.DialogResult = true;
        };
        // IsCancel lets Escape close the dialog without DialogResult becoming true, so Prompt
        // returns null.
        var cancel = new Button { Content = "Abbrechen", Style = St("Sec"), IsCancel = true, MinWidth = 90 };
        var p = new StackPanel { Margin = new Thickness(20) };
        p.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        p.Children.Add(box);
        p.Children.Add(Row(new Thickness(0, 14, 0, 0), ok, cancel));
        w.Content = p;
        // Focusing and selecting on Loaded lets the user overwrite the preset value just by
        // typing.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        return w.ShowDialog() == true ? box.Text : null;
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to its default handler; failures show an error instead of
        // propagating.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Error("Die Adresse konnte nicht geöffnet werden: " + e.Message); }
    }

    /// <summary>Eingabefeld mit Beschriftung darüber.</summary>
    public static StackPanel Field(string label, UIElement input, double width = double.NaN)
    {
        // The default width NaN leaves the panel sized to its content.
        var p = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 4) };
        p.Children.Add(new TextBlock { Text = label, Style = St("Label") });
        p.Children.Add(input);
        return p;
    }

    /// <summary>Elemente nebeneinander.</summary>
    public static StackPanel Row(Thickness margin, params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    /// <summary>Zufälliges Passwort ohne leicht verwechselbare Zeichen.</summary>
    public static string RandomPassword(int length) =>
        RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

    /// <summary>Text zum Weitergeben: kopieren, per WhatsApp oder E-Mail.</summary>
    public static void Share(string title, string intro, string text, string mailSubject)
    {
        var w = NewDialog(title, 560);
        var p = new StackPanel { Margin = new Thickness(22) };
        p.Children.Add(new TextBlock { Text = title, Style = St("H2") });
        p.Children.Add(new TextBlock { Text = intro, Style = St("DimText"), Margin = new Thickness(0, 0, 0, 8) });
        p.Children.Add(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(6, 4, 6, 4) });
        var copy = new Button { Content = "Kopieren" };
        // Clipboard failures are ignored, so the button then does nothing visible.
        copy.Click += (_, _) => { try { Clipboard.SetText(text); } catch { } };
        var wa = new Button { Content = "WhatsApp", Style = St("Sec") };
        // EscapeDataString percent-encodes the text so that line breaks and special characters
        // survive in the query string; the mail link encodes subject and body the same way.
        wa.Click += (_, _) => OpenUrl("https://wa.me/?text=" + Uri.EscapeDataString(text));
        var mail = new Button { Content = "✉ E-Mail", Style = St("Sec") };
        mail.Click += (_, _) => OpenUrl("mailto:?subject=" + Uri.EscapeDataString(mailSubject) + "&body=" + Uri.EscapeDataString(text));
        var close = new Button { Content = "Schließen", Style = St("Sec"), IsCancel = true };
        close.Click += (_, _) => w.Close();
        p.Children.Add(Row(new Thickness(0, 14, 0, 0), copy, wa, mail, close));
        w.Content = p;
        // ShowDialog blocks, so Share returns only after Escape or the close button ends the
        // dialog.
        w.ShowDialog();
    }

    /// <summary>Leeres Dialogfenster über dem Hauptfenster.</summary>
    public static Window NewDialog(string title, double width) => new()
    {
        Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
        Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        FontFamily = new FontFamily("Segoe UI"), FontSize = 14, Background = Res("Bg"),
    };

    /// <summary>Farbige Pille wie in den Status-Spalten.</summary>
    public static Border Badge(string text, string color) => new()
    {
        CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1), Background = Brush(color),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold },
    };
}

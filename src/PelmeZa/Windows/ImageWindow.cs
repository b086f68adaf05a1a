/*
 * Fetches an order's image from the server, decodes it and shows it in a non-modal window with
 * save and print actions. OpenAsync handles loading and error messages and builds the window only
 * once a bitmap exists. The window keeps the decoded bitmap for display and printing, and the raw
 * bytes so that saving writes the data unchanged.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PelmeZa.Core;

namespace PelmeZa;

/// <summary>Bild eines Auftrags groß anzeigen, speichern oder drucken.</summary>
public sealed class ImageWindow : Window
{
    private readonly Order order;
    private readonly byte[] bytes;
    private readonly BitmapImage bitmap;

    public static async Task OpenAsync(DataStore store, Order o)
    {
        byte[]? data;
        // API errors show the server's message, and connection failures or timeouts show a generic
        // one; other exceptions are not caught here.
        try { data = await store.Api.GetImageAsync(o.Id); }
        catch (ApiException ex) { Ui.Error(ex.Message); return; }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
        { Ui.Error("Bild konnte nicht geladen werden – keine Verbindung zum Server."); return; }
        // A null response and bytes that fail to decode both lead to the same no-image message.
        var bmp = data == null ? null : Load(data);
        if (bmp == null) { Ui.Info("Zu diesem Auftrag gibt es kein Bild."); return; }
        new ImageWindow(o, data!, bmp).Show();
    }

    /// <summary>Liest ein Bild aus den Bytes (null bei Fehler).</summary>
    public static BitmapImage? Load(byte[] data) => CropWindow.Load(data) as BitmapImage;

    private ImageWindow(Order o, byte[] data, BitmapImage bmp)
    {
        order = o; bytes = data; bitmap = bmp;
        Title = $"Bild · {o.Plate} · {o.TargetText}";
        Width = 1000; Height = 760;
        Owner = Application.Current.MainWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Background = Ui.Res("Bg"); Icon = Owner?.Icon;

        var save = new Button { Content = "Speichern …" };
        save.Click += (_, _) => Save();
        var print = new Button { Content = "Drucken …", Style = Ui.St("Sec") };
        print.Click += (_, _) => Print();
        var close = new Button { Content = "Schließen", Style = Ui.St("Sec"), IsCancel = true };
        close.Click += (_, _) => Close();
        var buttons = Ui.Row(new Thickness(16, 10, 16, 14), save, print, close);

        var root = new DockPanel();
        // Docking the buttons to the bottom before adding the image lets the image, as the last
        // child, fill the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new Image { Source = bitmap, Stretch = Stretch.Uniform, Margin = new Thickness(16, 16, 16, 0) });
        Content = root;
    }

    private void Save()
    {
        // The first bytes choose the extension: 0x89 then 'P' gives png, 'R' then 'I' gives webp,
        // anything else gives jpg; the length check guards the indexing.
        var ext = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 'P' ? "png"
            : bytes.Length > 3 && bytes[0] == 'R' && bytes[1] == 'I' ? "webp" : "jpg";
        var dlg = new SaveFileDialog
        {
            FileName = $"Auftrag_{order.Plate}_{order.Id}.{ext}".Replace(' ', '_'),
            Filter = $"Bild (*.{ext})|*.{ext}",
        };
        if (dlg.ShowDialog(this) != true) return;
        // Only I/O and access errors are reported; the bytes are written exactly as received.
        try { File.WriteAllBytes(dlg.FileName, bytes); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Ui.Error("Das Bild konnte nicht gespeichert werden: " + e.Message); }
    }

    private void Print()
    {
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;
        var size = new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight);
        var page = new Image { Source = bitmap, Stretch = Stretch.Uniform, Width = size.Width, Height = size.Height };
        // The image is not part of any shown window, so Measure and Arrange give it a layout
        // before PrintVisual; Uniform fits it to the printable area while keeping its proportions.
        page.Measure(size);
        page.Arrange(new Rect(size));
        dlg.PrintVisual(page, "Auftragsbild " + order.Plate);
    }
}

/*
 * Shows every order image as a grid of clickable tiles, optionally filtered by a plate typed in or
 * picked from the store's plates. Each LoadAsync takes a new loadId, fetches the filtered list,
 * builds tiles and starts one thumbnail download per tile without awaiting it. A list response or
 * thumbnail tagged with an older id is discarded, so a slow reply for a previous plate never
 * overwrites the current grid.
 */
using PelmeZa.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelmeZa.Views;

public sealed class DocsView : ViewBase
{
    readonly WrapPanel grid = new();
    readonly ComboBox plate = new() { Width = 180, IsEditable = true };
    readonly TextBlock info = new() { Style = Ui.St("DimText"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    int loadId;                                                           // letzte Anfrage gewinnt

    public DocsView(DataStore store) : base(store)
    {
        var p = new StackPanel();
        p.Children.Add(H1("Lieferscheine & Auftragsbilder"));
        p.Children.Add(Dim("Alle Fotos, die mit Aufträgen an die Fahrer gegangen sind (neueste zuerst). " +
                           "Anklicken zum Vergrößern, Speichern oder Drucken. Ein neues Bild hängst du beim Auftrag an " +
                           "(„Aufträge“ → neuer Auftrag oder „Bearbeiten“)."));
        var filter = new StackPanel() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        filter.Children.Add(new TextBlock { Text = "Fahrer:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        filter.Children.Add(plate);
        filter.Children.Add(info);
        p.Children.Add(filter);
        p.Children.Add(grid);
        Content = Page(p);

        // The short delay lets the editable combo box update plate.Text to the chosen item before
        // LoadAsync reads it.
        plate.SelectionChanged += async (_, _) => { await Task.Delay(50); await LoadAsync(); };
        // Typed text is applied when the box loses focus.
        plate.LostFocus += async (_, _) => await LoadAsync();
    }

    public override async Task RefreshAsync()
    {
        var cur = plate.Text;
        plate.Items.Clear();
        // The empty first entry stands for "all drivers".
        plate.Items.Add("");
        foreach (var p in Store.Plates) plate.Items.Add(p);
        // Rebuilding the items would lose the current filter, so the previous text is put back.
        plate.Text = cur;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        int my = ++loadId;
        // The filter is trimmed and escaped. For example, the plate "B X 1" gives
        // "&images=1&plate=B%20X%201". An empty filter sends only "&images=1".
        string q = "&images=1" + (plate.Text.Trim() != "" ? "&plate=" + Uri.EscapeDataString(plate.Text.Trim()) : "");
        OrdersResult r;
        try { r = await Api.GetAsync<OrdersResult>("list_orders", q); }
        catch (ApiException ex) { info.Text = ex.Message; return; }
        if (my != loadId) return;          // veraltete Antwort (z. B. altes Fahrzeug) verwerfen
        grid.Children.Clear();
        // The count is the full result, even though at most 120 tiles are built below.
        info.Text = r.Orders.Count + " Bilder";
        if (r.Orders.Count == 0)
        {
            grid.Children.Add(new TextBlock { Text = "Noch keine Bilder.", Style = Ui.St("DimText") });
            return;
        }
        foreach (var o in r.Orders.Take(120))
        {
            var img = new Image { Height = 170, Width = 220, Stretch = System.Windows.Media.Stretch.UniformToFill };
            var box = new StackPanel();
            box.Children.Add(new Border
            {
                Child = img, CornerRadius = new CornerRadius(6), Background = Ui.Res("Bg"),
                Height = 170, ClipToBounds = true
            });
            box.Children.Add(new TextBlock { Text = o.Plate + " · " + o.StatusLabel, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            box.Children.Add(new TextBlock { Text = o.TargetText, FontSize = 12.5, Foreground = Ui.Res("Dim"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
            box.Children.Add(new TextBlock { Text = o.CreatedText, FontSize = 12, Foreground = Ui.Res("Dim") });
            var tile = new Border
            {
                Style = Ui.St("Card"), Width = 254, Margin = new Thickness(0, 0, 14, 14),
                Padding = new Thickness(16), Cursor = Cursors.Hand, Child = box
            };
            // Each tile captures its own order, so clicking opens that order's image.
            tile.MouseLeftButtonUp += async (_, _) => await ImageWindow.OpenAsync(Store, o);
            grid.Children.Add(tile);
            // Thumbnails load concurrently and carry this load's id so that stale ones can be
            // dropped.
            _ = LoadThumb(img, o.Id, my);
        }
    }

    async Task LoadThumb(Image img, string id, int my)
    {
        try
        {
            byte[]? bytes = await Api.GetImageAsync(id);
            if (bytes == null || my != loadId) return;       // veraltete Antwort (z. B. altes Fahrzeug) verwerfen
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes during EndInit, so the MemoryStream is no longer needed afterwards.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // 440 px is twice the 220 px tile width, keeping thumbnails sharp on high-DPI screens.
            bmp.DecodePixelWidth = 440;          // Miniatur, große Bilder bremsen die Liste nicht
            bmp.StreamSource = new System.IO.MemoryStream(bytes);
            bmp.EndInit();
            // Freezing makes the bitmap immutable.
            bmp.Freeze();
            img.Source = bmp;
        }
        catch { }
    }
}

/*
 * A WPF view that pairs a form and a saved-places list with a map for creating and deleting
 * loading places. A map click stores a coordinate in lat/lon. SaveAsync checks the name and the
 * point, posts "add_place", resets the form and reloads the store's places. The store's
 * PlacesChanged event rebuilds the list and map markers through Render, but only while the view is
 * visible. The delete buttons post "delete_place" and reload the same way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>Ladestellen: auf der Karte klicken, Name eintragen, speichern.</summary>
public sealed class PlacesView : ViewBase
{
    private readonly MapView map = new();
    private readonly TextBox name = new();
    private readonly TextBox werk = new();
    private readonly TextBox note = new();
    private readonly ComboBox kind = new();
    private readonly TextBlock pointInfo = new() { Style = Ui.St("DimText"), Margin = new Thickness(0, 8, 0, 0), Text = "Noch kein Punkt gewählt – auf die Karte klicken." };
    private readonly StackPanel list = new();
    private readonly TextBlock head = new() { Text = "Gespeichert", Style = Ui.St("H2"), Margin = new Thickness(0, 18, 0, 6) };
    /// <summary>
    /// Both stay null until the map reports a pick, and SaveAsync refuses to post while either is
    /// null. A successful save sets them back to null.
    /// </summary>
    private double? lat, lon;

    public PlacesView(DataStore store) : base(store)
    {
        // OTHER is left out, so it cannot be chosen here. Each item's Tag keeps the key that is
        // sent as kind.
        foreach (var k in Fmt.PlaceKinds.Where(k => k.Key != "OTHER"))
            kind.Items.Add(new ComboBoxItem { Content = k.Value, Tag = k.Key });
        // Preselecting the first entry means SaveAsync only falls back to "LOAD" when the selected
        // item has no string Tag.
        kind.SelectedIndex = 0;
        name.ToolTip = "z. B. KW 2 Halle 42 – Coil-Verladung";
        werk.ToolTip = "z. B. belreren Duisburg";
        note.ToolTip = "z. B. Anmeldung an Pforte 3";

        var form = new StackPanel { Margin = new Thickness(16) };
        form.Children.Add(H2("Neu: auf die Karte klicken"));
        form.Children.Add(new TextBlock { Text = "Name *", Style = Ui.St("Label") });
        form.Children.Add(name);
        form.Children.Add(new TextBlock { Text = "Art", Style = Ui.St("Label") });
        form.Children.Add(kind);
        form.Children.Add(new TextBlock { Text = "Werk", Style = Ui.St("Label") });
        form.Children.Add(werk);
        form.Children.Add(new TextBlock { Text = "Hinweis", Style = Ui.St("Label") });
        form.Children.Add(note);
        form.Children.Add(pointInfo);
        var save = Btn("Speichern", async (_, _) => await SaveAsync());
        save.HorizontalAlignment = HorizontalAlignment.Left;
        save.Margin = new Thickness(0, 10, 0, 0);
        form.Children.Add(save);
        form.Children.Add(head);
        form.Children.Add(list);

        var grid = new Grid();
        // The form column is fixed at 360 pixels, and the map takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border { Background = Ui.Res("Panel"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Grid.SetColumn(map, 1);
        grid.Children.Add(map);
        Content = grid;

        // Pick mode and the place markers are applied only once the map signals MapReady.
        map.MapReady += () =>
        {
            map.SetPickMode(true);
            map.SetPlaces(Store.Places);
            map.FitPlaces();
        };
        map.Picked += (la, lo) =>
        {
            lat = la; lon = lo;
            // InvariantCulture keeps a decimal point in every locale, and five decimals are shown:
            // 51.4 prints as "51.40000".
            pointInfo.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Punkt: {0:0.00000}, {1:0.00000}", la, lo);
            // Focus moves to the name box only while it is empty, so picking a new point does not
            // jump away from a name already typed.
            if (name.Text == "") name.Focus();
        };
        map.PlaceClicked += id =>
        {
            // Ids with no matching place are ignored.
            var p = Store.Places.FirstOrDefault(x => x.Id == id);
            if (p != null)
                map.FlyTo(p.Lat, p.Lon, 16);
        };
        // While hidden, the view skips rendering and catches up when RefreshAsync runs.
        Store.PlacesChanged += () => { if (IsVisible) Render(); };
    }

    public override Task RefreshAsync()
    {
        Render();
        return Task.CompletedTask;
    }

    private void Render()
    {
        head.Text = $"Gespeichert ({Store.Places.Count})";
        // The rows and their click handlers are rebuilt from scratch on every call.
        list.Children.Clear();
        foreach (var p in Store.Places.OrderBy(x => x.Werk).ThenBy(x => x.Name))
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var del = new Button { Content = "✕", Style = Ui.St("SmallDanger"), ToolTip = "Löschen", VerticalAlignment = VerticalAlignment.Top };
            del.Click += async (_, _) =>
            {
                // The place is deleted only after confirmation, and the reload runs only if Try
                // reports success.
                if (Ui.Confirm($"Ladestelle „{p.Name}“ löschen?") && await Try(() => Api.PostAsync("delete_place", new { id = p.Id })))
                    await Store.LoadPlacesAsync();
            };
            DockPanel.SetDock(del, Dock.Right);
            row.Children.Add(del);
            // The transparent background makes the whole panel respond to clicks, not just the
            // text.
            var txt = new StackPanel { Cursor = Cursors.Hand, Background = Brushes.Transparent };
            // Only the text before the first space of KindLabel is shown; a label without a space
            // is used whole.
            txt.Children.Add(new TextBlock { Text = p.KindLabel.Split(' ')[0] + " " + p.Title, FontWeight = FontWeights.SemiBold });
            txt.Children.Add(new TextBlock { Text = p.Sub, FontSize = 12, Foreground = Ui.Res("Dim") });
            txt.MouseLeftButtonUp += (_, _) => map.FlyTo(p.Lat, p.Lon, 16);
            row.Children.Add(txt);
            list.Children.Add(row);
        }
        if (Store.Places.Count == 0)
            list.Children.Add(new TextBlock { Text = "Noch keine Ladestellen gespeichert.", Style = Ui.St("DimText") });
        map.SetPlaces(Store.Places);
    }

    private async Task SaveAsync()
    {
        // A name made only of whitespace counts as empty.
        if (name.Text.Trim() == "")
        {
            Ui.Error("Bitte einen Namen eingeben.");
            return;
        }
        if (lat == null || lon == null)
        {
            Ui.Error("Bitte zuerst auf die Karte klicken, um den Punkt zu setzen.");
            return;
        }
        var body = new { name = name.Text.Trim(), kind = (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "LOAD",
            werk = werk.Text.Trim(), note = note.Text.Trim(), lat = lat.Value, lon = lon.Value };
        if (await Try(() => Api.PostAsync("add_place", body)))
        {
            // Name and note are cleared, while werk and the selected kind are kept for the next
            // entry.
            name.Text = ""; note.Text = "";
            lat = lon = null;
            map.SetPick(null, null, false);
            pointInfo.Text = "✓ Gespeichert. Nächsten Punkt auf der Karte wählen.";
            await Store.LoadPlacesAsync();
        }
    }
}

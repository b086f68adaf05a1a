/*
 * Shows the driven distance and driving time of one vehicle over a chosen period, draws the route
 * on a map and exports the positions as CSV. `RefreshAsync` refills the vehicle list and the
 * per-vehicle "today" list from `Store.Trucks`, then calls `LoadAsync`. Every change to vehicle,
 * period or date also calls `LoadAsync`, which asks the API for a `TrackResult` and redraws the
 * map and tiles. A shared counter lets only the newest request update the screen. The last
 * successful result stays in a field for the map's ready event and for the CSV export.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>
/// Fahrten: km und Fahrzeiten aus den Positionsdaten.
/// Je Fahrzeug, heute/gestern/24h/3 Tage/7 Tage oder ein bestimmter Tag.
/// Route auf der Karte, Export als CSV für Excel.
/// </summary>
public sealed class TripsView : ViewBase
{
    private readonly MapView map = new();
    private readonly ComboBox vehicle = new();
    private readonly ComboBox range = new();
    private readonly DatePicker day = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly WrapPanel tiles = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly StackPanel today = new();
    /// <summary>
    /// Holds the most recent applied track and is reset to null on an error, so `SaveCsv` and the
    /// map-ready handler never use an outdated route.
    /// </summary>
    private TrackResult? last;
    private string lastFile = "";
    /// <summary>
    /// Counts `LoadAsync` calls so that late answers from older calls can be recognised and
    /// dropped.
    /// </summary>
    private int loads;

    public TripsView(DataStore store) : base(store)
    {
        // The `Tag` of each item is the key that `LoadAsync` switches on, and the `Content` is
        // only display text.
        foreach (var (k, n) in new[] { ("today", "Heute"), ("yesterday", "Gestern"), ("h24", "Letzte 24 Stunden"),
                ("h72", "Letzte 3 Tage"), ("h168", "Letzte 7 Tage"), ("day", "Bestimmter Tag …") })
            range.Items.Add(new ComboBoxItem { Content = n, Tag = k });
        range.SelectedIndex = 0;
        range.SelectionChanged += async (_, _) => { day.Visibility = (range.SelectedItem as ComboBoxItem)?.Tag as string == "day" ? Visibility.Visible : Visibility.Collapsed; await LoadAsync(); };
        vehicle.SelectionChanged += async (_, _) => await LoadAsync();
        day.SelectedDateChanged += async (_, _) => await LoadAsync();
        // Setting the date already raises `SelectedDateChanged`, but no vehicle exists yet, so
        // `LoadAsync` only clears the tiles and returns.
        day.SelectedDate = DateTime.Today;
        day.DisplayDateEnd = DateTime.Today;

        var left = new StackPanel { Margin = new Thickness(16) };
        left.Children.Add(H2("Fahrten"));
        left.Children.Add(new TextBlock { Text = "Fahrzeug", Style = Ui.St("Label") });
        left.Children.Add(vehicle);
        left.Children.Add(new TextBlock { Text = "Zeitraum", Style = Ui.St("Label") });
        left.Children.Add(range);
        left.Children.Add(day);
        left.Children.Add(tiles);
        var csv = Btn("Als CSV speichern …", (_, _) => SaveCsv(), "SmallSec");
        csv.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        left.Children.Add(csv);
        left.Children.Add(new TextBlock { Text = "Heute je Fahrzeug", Style = Ui.St("H2"), Margin = new Thickness(0, 18, 0, 6) });
        left.Children.Add(today);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new());
        grid.Children.Add(new Border { Background = Ui.Res("Panel"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Grid.SetColumn(map, 1);
        grid.Children.Add(map);
        Content = grid;

        // A track can arrive before the map has loaded, so the stored result is drawn again once
        // the map reports that it is ready.
        map.MapReady += () => { if (last != null) map.SetTrack(last.Points, fit: true); };
    }

    public override async Task RefreshAsync()
    {
        // The selected plate is remembered before the list is rebuilt, so the same vehicle stays
        // selected after a refresh if it still exists.
        var sel = vehicle.SelectedItem as string;
        vehicle.Items.Clear();
        foreach (var t in Store.Trucks.OrderBy(t => t.Plate)) vehicle.Items.Add(t.Plate);
        if (sel != null && vehicle.Items.Contains(sel)) vehicle.SelectedItem = sel;
        else if (vehicle.Items.Count > 0) vehicle.SelectedIndex = 0;
        // Heute auf einen Blick, je Fahrzeug; Klick springt zur Fahrt des Fahrzeugs
        today.Children.Clear();
        // Sorted by today's kilometres, highest first.
        foreach (var t in Store.Trucks.OrderByDescending(t => t.KmToday))
        {
            var b = new Border { Padding = new Thickness(0, 5, 0, 5), Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = t.Plate + (t.Driver != "" ? " · " + t.Driver : ""), FontWeight = FontWeights.SemiBold });
            sp.Children.Add(new TextBlock { Text = t.KmText + " · " + t.DriveText, Foreground = Ui.Res("Dim"), FontSize = 12.5 });
            b.Child = sp;
            // Clicking an entry selects that plate and the "Heute" period, and each of these
            // changes starts its own load.
            b.MouseLeftButtonUp += (_, _) => { vehicle.SelectedItem = t.Plate; range.SelectedIndex = 0; };
            today.Children.Add(b);
        }
        if (Store.Trucks.Count == 0) today.Children.Add(new TextBlock { Text = "Noch keine Fahrten.", Style = Ui.St("DimText") });
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a selected vehicle no request is made.
        if (vehicle.SelectedItem is not string plate) { tiles.Children.Clear(); return; }
        string mode = (range.SelectedItem as ComboBoxItem)?.Tag as string ?? "today";
        string q = "&plate=" + Uri.EscapeDataString(plate);
        string label;
        // `date` also names the CSV file, and for the hour-based periods it stays today.
        var date = DateTime.Today;
        switch (mode)
        {
            case "yesterday": date = date.AddDays(-1); q += "&day=" + date.ToString("yyyy-MM-dd"); label = "gestern"; break;
            case "h24":  q += "&hours=24";  label = "24 Stunden"; break;
            case "h72":  q += "&hours=72";  label = "3 Tage"; break;
            case "h168": q += "&hours=168"; label = "7 Tage"; break;
            // If no day is picked in the calendar, today is used.
            case "day":  { date = day.SelectedDate ?? DateTime.Today; q += "&day=" + date.ToString("yyyy-MM-dd"); label = date.ToString("dd.MM.yyyy"); break; }
            default:     q += "&day=" + DateTime.Today.ToString("yyyy-MM-dd"); label = "heute"; break;
        }
        // For example, call A gets 3 and call B gets 4. If A's answer comes after B's, 3 != 4, so
        // A is ignored.
        int load = ++loads; // nur die Antwort der letzten Auswahl zählt
        try
        {
            var res = await Api.GetAsync<TrackResult>("track", q);
            if (load != loads) return;
            last = res;
            // Spaces in the plate become underscores in the suggested file name.
            lastFile = $"Fahrt_{plate}_{date:yyyy-MM-dd}.csv".Replace(' ', '_');
            // The map zooms to the route only when there are at least two points. A single point
            // or an empty track keeps the current view.
            map.SetTrack(last.Points, fit: last.Points.Count > 1);
            tiles.Children.Clear();
            tiles.Children.Add(Small(Fmt.Km(last.Km), "Strecke " + label));
            tiles.Children.Add(Small(Fmt.Minutes(last.DriveMin), "Fahrzeit"));
            tiles.Children.Add(Small(last.Points.Count.ToString(), "Positionen"));
            // Index 3 of each point is its timestamp, so the tile shows the times of the first and
            // last positions.
            if (last.Points.Count > 0)
                tiles.Children.Add(Small(Fmt.Local((long)last.Points[0][3]).ToString("HH:mm") + "–" + Fmt.Local((long)last.Points[^1][3]).ToString("HH:mm"), "erste/letzte Position"));
        }
        catch (ApiException e)
        {
            // A failure from an outdated request is ignored, just like an outdated success.
            if (load != loads) return;
            last = null;
            map.SetTrack(Array.Empty<double[]>(), false);
            tiles.Children.Clear();
            tiles.Children.Add(new TextBlock { Text = e.Message, Foreground = Ui.Res("Bad") });
        }
    }

    /// <summary>
    /// Builds a stat tile with a large value above a small dimmed label.
    /// </summary>
    private static Border Small(string v, string l)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = v, FontSize = 18, FontWeight = FontWeights.SemiBold });
        sp.Children.Add(new TextBlock { Text = l, FontSize = 12, Foreground = Ui.Res("Dim") });
        return new Border { Child = sp, Background = Ui.Res("Bg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8), MinWidth = 140 };
    }

    private void SaveCsv()
    {
        if (last == null || last.Points.Count == 0) { Ui.Info("Kein Fahrtverlauf zum Speichern."); return; }
        var dlg = new SaveFileDialog
        {
            FileName = lastFile,
            Filter = "CSV (Excel)|*.csv",
        };
        // `ShowDialog` returns a nullable bool, so a cancelled or closed dialog ends the export.
        if (dlg.ShowDialog() != true) return;
        // UTF-8 mit BOM (Excel erkennt die Umlaute), ';' als Trennzeichen, Zahlen mit Punkt.
        var ci = CultureInfo.InvariantCulture;
        var lines = new List<string> { "Zeit;Breite;Länge;km/h" };
        // The CSV writes latitude before longitude, which is the reverse of the array order, and
        // cuts the speed down to a whole number.
        foreach (var p in last.Points) // p = [lng, lat, speed, t]
            lines.Add($"{Fmt.Local((long)p[3]):dd.MM.yyyy HH:mm:ss};{p[1].ToString("0.000000", ci)};{p[0].ToString("0.000000", ci)};{(int)p[2]}");
        // `UTF8Encoding(true)` writes the byte order mark. Only I/O and access errors are reported
        // to the user, and any other exception is passed on.
        try { File.WriteAllLines(dlg.FileName, lines, new UTF8Encoding(true)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Ui.Error("Die Datei konnte nicht gespeichert werden: " + e.Message); }
    }
}

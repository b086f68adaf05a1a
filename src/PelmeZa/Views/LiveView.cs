/*
 * Shows the live fleet screen: a left panel with summary tiles, a truck list and track-history
 * controls, and a MapView on the right. Render redraws the tiles, the list and the map markers
 * when the map is ready, when the store reports truck changes while the view is visible, and on
 * RefreshAsync. Clicking a truck in the list or on the map goes through Select. Select records the
 * plate in selected, re-renders the list to highlight it and asks the map to select it. It then
 * loads that truck's track for the chosen number of hours. Track responses that come back after
 * the selection or the hours have changed are discarded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelmeZa.Core;

namespace PelmeZa.Views;

public sealed class LiveView : ViewBase
{
    private readonly MapView map = new();
    private readonly StackPanel list = new();
    private readonly WrapPanel tiles = new();
    private readonly TextBlock head = new() { Text = "Fahrzeuge", Style = Ui.St("H2"), Margin = new Thickness(16, 10, 16, 6) };
    private readonly ComboBox hours = new() { Width = 70, Margin = new Thickness(6, 0, 6, 0) };
    private readonly TextBlock trackInfo = new() { Style = Ui.St("DimText"), Margin = new Thickness(16, 4, 16, 8) };

    /// <summary>
    /// Plate of the highlighted truck, or null after "Alle zeigen". It is read again after each
    /// await to spot stale responses.
    /// </summary>
    private string? selected;
    /// <summary>
    /// Stays true until the first render in which any truck has a position.
    /// </summary>
    private bool firstFit = true;

    public LiveView(DataStore store) : base(store)
    {
        foreach (var n in new[] { 4, 8, 24, 72 }) hours.Items.Add(n);
        // The default is set before the handler is attached, so it does not trigger a track load.
        // Later changes reload the track only when a truck is selected.
        hours.SelectedItem = 8;
        hours.SelectionChanged += async (s, e) => { if (selected != null) await ShowTrack(selected); };

        var panel = new DockPanel { Background = Ui.Res("Panel") };
        tiles.Margin = new Thickness(12, 12, 4, 0);
        var top = new StackPanel { Children = { tiles, head } };
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);

        // Unten: Verlaufs-Steuerung.
        var tools = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 6, 16, 0) };
        row.Children.Add(new TextBlock { Text = "Verlauf der letzten", VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("Dim") });
        row.Children.Add(hours);
        row.Children.Add(new TextBlock { Text = "Stunden", VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Res("Dim") });
        tools.Children.Add(row);
        tools.Children.Add(trackInfo);
        // Clearing selected also makes any track request still in flight drop its result. The
        // track is emptied, the map is fitted to all trucks and the list loses its highlight.
        var showAll = Btn("Alle zeigen", (s, e) => { selected = null; map.SetTrack(Array.Empty<double[]>(), false); map.FitTrucks(); RenderList(); }, "SmallSec");
        showAll.Margin = new Thickness(16, 0, 0, 0);
        showAll.HorizontalAlignment = HorizontalAlignment.Left;
        tools.Children.Add(showAll);
        DockPanel.SetDock(tools, Dock.Bottom);
        panel.Children.Add(tools);
        // Added last, the scrolling list fills the space left between the docked top and bottom
        // parts.
        panel.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Border
        {
            Child = panel,
            BorderBrush = Ui.Res("Line"),
            BorderThickness = new Thickness(0, 0, 1, 0),
        });
        Grid.SetColumn(map, 1);
        grid.Children.Add(map);
        Content = grid;

        map.MapReady += () => Render();
        map.TruckClicked += async p => await Select(p);
        // Store updates are ignored while the view is hidden. RefreshAsync renders on demand.
        Store.TrucksChanged += () => { if (IsVisible) Render(); };
    }

    public override Task RefreshAsync() { Render(); return Task.CompletedTask; }

    private void Render()
    {
        var s = Store.Summary;
        tiles.Children.Clear();
        tiles.Children.Add(SmallTile($"{s.Online} / {s.Fleet}", "live"));
        tiles.Children.Add(SmallTile(s.Driving.ToString(), "fahren"));
        tiles.Children.Add(SmallTile(s.OpenOrders.ToString(), "offene Aufträge"));
        tiles.Children.Add(SmallTile(Fmt.Km(s.KmTodayTotal), "heute"));
        head.Text = $"Fahrzeuge ({Store.Trucks.Count})";
        RenderList();
        // Passes true only on the first render with at least one positioned truck. After that,
        // firstFit is false and later updates pass false.
        map.SetTrucks(Store.Trucks, firstFit && Store.Trucks.Any(t => t.HasPosition));
        if (Store.Trucks.Any(t => t.HasPosition)) firstFit = false;
    }

    private static Border SmallTile(string v, string l)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = v, FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = l, FontSize = 12, Foreground = Ui.Res("Dim") });
        return new Border
        {
            Child = stack, Background = Ui.Res("Bg"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 8, 8), MinWidth = 140,
        };
    }

    private void RenderList()
    {
        list.Children.Clear();
        if (Store.Trucks.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "Noch kein Fahrzeug verbunden. Unter „Fahrer & Fahrzeuge“ steht der QR-Code für die App.", Style = Ui.St("DimText"), Margin = new Thickness(16, 0, 16, 0) });
            return;
        }
        // Online trucks come first, then the list is sorted by plate. The banner instead sorts by
        // State "live".
        foreach (var t in Store.Trucks.OrderByDescending(x => x.Online).ThenBy(x => x.Plate))
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var dot = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = Ui.Brush(t.StateColor), Margin = new Thickness(0, 5, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = t.Plate + (t.Driver != "" ? " · " + t.Driver : ""), FontWeight = FontWeights.SemiBold });
            // Speed is appended only when the truck is online and its speed is above zero.
            info.Children.Add(new TextBlock { Text = t.StateLabel + (t.Online && t.Speed is > 0 ? $" · {t.Speed} km/h" : "") + " · heute " + t.KmText, FontSize = 12.5, Foreground = Ui.Res("Dim") });
            if (!string.IsNullOrEmpty(t.OrderId))
                info.Children.Add(new TextBlock { Text = t.ActiveOrderText, FontSize = 12.5, Foreground = Ui.Res("Brand"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap });
            if (!t.HasPosition) info.Children.Add(new TextBlock { Text = "noch keine Position", FontSize = 12, Foreground = Ui.Res("Off") });
            Grid.SetColumn(info, 1);
            grid.Children.Add(dot);
            grid.Children.Add(info);
            var item = new Border
            {
                Child = grid,
                Padding = new Thickness(16, 8, 16, 8),
                Cursor = Cursors.Hand,
                Background = t.Plate == selected ? Ui.Res("BrandLight") : Brushes.Transparent,
            };
            // Each row captures its own truck, so a click selects that row's plate. A right-click
            // opens the details window without changing the selection.
            item.MouseLeftButtonUp += async (s, e) => await Select(t.Plate);
            item.MouseRightButtonUp += (s, e) => DriverWindow.Open(Store, t.Plate);
            item.ToolTip = "Klick: auf der Karte zeigen + Verlauf · Rechtsklick: Details";
            list.Children.Add(item);
        }
    }

    /// <summary>
    /// The list is re-rendered before the track loads, so the highlight appears at once. The map
    /// selection happens before the network call.
    /// </summary>
    private async Task Select(string plate)
    {
        selected = plate;
        RenderList();
        map.SelectTruck(plate);
        await ShowTrack(plate);
    }

    private async Task ShowTrack(string plate)
    {
        // Falls back to 8 hours when the combo box holds no int.
        int h = hours.SelectedItem is int i ? i : 8;
        try
        {
            var res = await Api.GetAsync<TrackResult>("track", $"&plate={Uri.EscapeDataString(plate)}&hours={h}");
            // Example: a click on truck A and then on B means A's response arrives with selected
            // already B, so it is dropped. The same happens when the hours change from 8 to 24
            // while the 8-hour request is pending. API errors are shown only if the request is
            // still current.
            if (selected != plate || hours.SelectedItem as int? != h) return; // Auswahl hat sich inzwischen geändert
            // A single point is not a route, so the line is drawn only when there are at least two
            // points.
            map.SetTrack(res.Points, res.Points.Count > 1);
            trackInfo.Text = res.Points.Count > 1
                ? $"{plate}: {Fmt.Km(res.Km)} · {Fmt.Minutes(res.DriveMin)} Fahrzeit in {h} h"
                : $"{plate}: kein Verlauf in den letzten {h} Stunden.";
        }
        catch (ApiException e) { if (selected == plate && hours.SelectedItem as int? == h) trackInfo.Text = e.Message; }
    }
}

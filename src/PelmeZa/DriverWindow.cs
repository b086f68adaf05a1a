/*
 * Shows one vehicle, identified by its plate, in a separate window: driver details, action buttons
 * and a recent-orders grid on the left, with a map on the right. Every change made through the
 * buttons or the orders grid goes through the store's API and then calls LoadAsync. LoadAsync
 * fetches driver_stats, rebuilds the info panel, rebinds the grid and redraws the map. Draw runs
 * both after each load and when the map raises MapReady, so whichever of the two comes last draws
 * the track. Before the first successful load, Draw does nothing because data is still null.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeZa.Core;
using PelmeZa.Views;

namespace PelmeZa;

public sealed class DriverWindow : Window
{
    private readonly DataStore store;
    private readonly string plate;
    private readonly StackPanel info = new();
    private readonly MapView map = new();
    private readonly DataGrid orders = new() { Height = 220 };
    /// <summary>
    /// Holds the last driver_stats result. It is null until the first successful load and stays
    /// unchanged when a later load fails.
    /// </summary>
    private DriverStats? data;

    /// <summary>
    /// The constructor is private, so windows are only created here. Show returns at once, so
    /// several driver windows can be open together.
    /// </summary>
    public static void Open(DataStore store, string plate)
    {
        new DriverWindow(store, plate).Show();
    }

    private DriverWindow(DataStore store, string plate)
    {
        this.store = store;
        this.plate = plate;
        Title = $"Fahrer {plate}";
        Width = 1100; Height = 800;
        // Owning the main window lets CenterOwner place this window and lets the icon be copied
        // from it; Owner?.Icon tolerates a missing main window.
        Owner = Application.Current.MainWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        Background = Ui.Res("Bg");
        Icon = Owner?.Icon;

        orders.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status", Width = new DataGridLength(120),
            CellTemplate = BadgeTemplate()
        });
        orders.Columns.Add(new DataGridTextColumn
            { Header = "Kunde / Ziel", Binding = new System.Windows.Data.Binding("TargetText"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        orders.Columns.Add(new DataGridTextColumn
            { Header = "Angelegt", Binding = new System.Windows.Data.Binding("CreatedText"), Width = new DataGridLength(140) });
        orders.MouseDoubleClick += async (_, _) =>
        {
            // Reloads only when EditAsync reports true and a row is actually selected.
            if (orders.SelectedItem is Order o && await OrderDialog.EditAsync(store, o)) await LoadAsync();
        };

        var cards = new StackPanel { Margin = new Thickness(20) };
        cards.Children.Add(info);

        var newOrder = new Button { Content = $"📨 Auftrag an {plate}" };
        newOrder.Click += async (_, _) => { if (await OrderDialog.CreateAsync(store, plate)) await LoadAsync(); };

        var rename = new Button { Content = "Fahrername ändern", Style = Ui.St("Sec") };
        rename.Click += async (_, _) =>
        {
            // The prompt is prefilled with the current driver name, or empty if none is known. A
            // null answer means the prompt was dismissed.
            var name = Ui.Prompt($"Fahrername für {plate}:", data?.Truck?.Driver ?? "", false);
            if (name is null) return;
            try
            {
                // Posts the same plate with the trimmed name. It then refreshes the store's truck
                // list first and this window second, so both reflect the new name.
                await store.Api.PostAsync("add_truck", new { plate, driver = name.Trim() });
                await store.LoadTrucksAsync();
                await LoadAsync();
            }
            catch (ApiException ex) { Ui.Error(ex.Message); }
        };

        var remove = new Button { Content = "Aus der Übersicht entfernen", Style = Ui.St("Danger") };
        remove.Click += async (_, _) =>
        {
            if (!Ui.Confirm($"{plate} aus der Übersicht entfernen? Verbindet sich die App wieder, taucht das Kennzeichen erneut auf.")) return;
            try
            {
                await store.Api.PostAsync("delete_truck", new { plate });
                await store.LoadTrucksAsync();
                // The window closes only after the delete and the truck-list reload both succeed;
                // on ApiException it stays open and shows the error.
                Close();
            }
            catch (ApiException ex) { Ui.Error(ex.Message); }
        };

        var row = new WrapPanel { Margin = new Thickness(0, 14, 0, 14) };
        foreach (var b in new[] { newOrder, rename, remove })
        {
            b.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(b);
        }
        cards.Children.Add(row);

        cards.Children.Add(new TextBlock { Text = "Letzte Aufträge", Style = Ui.St("H2") });
        cards.Children.Add(orders);

        var grid = new Grid();
        // The left column is fixed at 440 pixels and the map takes the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(440) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new ScrollViewer { Content = cards, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(map, 1);
        grid.Children.Add(map);
        Content = grid;

        map.MapReady += Draw;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Builds the status cell in code. It is a rounded border whose background binds StatusColor
    /// through HexBrushConverter, holding white 12pt text bound to StatusLabel.
    /// </summary>
    private static DataTemplate BadgeTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        border.SetValue(Border.PaddingProperty, new Thickness(8, 1, 8, 1));
        border.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        border.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("StatusColor") { Converter = new HexBrushConverter() });
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("StatusLabel"));
        text.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
        text.SetValue(TextBlock.FontSizeProperty, 12.0);
        border.AppendChild(text);
        return new DataTemplate { VisualTree = border };
    }

    private async Task LoadAsync()
    {
        try
        {
            // The plate is escaped before being appended as a query parameter, so "B AB 1" is sent
            // as "B%20AB%201".
            data = await store.Api.GetAsync<DriverStats>("driver_stats", "&plate=" + Uri.EscapeDataString(plate));
        }
        catch (ApiException ex) { Ui.Error(ex.Message); return; }

        // The panel is cleared first so that Kv rows from earlier loads do not pile up; a failed
        // load returns before this point and leaves the old contents.
        info.Children.Clear();
        var t = data.Truck;
        info.Children.Add(new TextBlock { Text = plate, Style = Ui.St("H1") });
        if (t is not null)
        {
            info.Children.Add(new TextBlock { Text = t.DriverText, FontSize = 16, Margin = new Thickness(0, 0, 0, 8) });
            info.Children.Add(Ui.Badge(t.StateLabel, t.StateColor));
            info.Children.Add(new Border { Height = 8 });
            Kv("Strecke heute", Fmt.Km(data.Stats.KmToday));
            Kv("Fahrzeit heute", Fmt.Minutes(data.Stats.DriveMinToday));
            Kv("Geschwindigkeit", t.SpeedText);
            Kv("Letzte Position", t.LastPosText);
            Kv("Handy / App", t.PhoneText);
            Kv("Aktiver Auftrag", t.ActiveOrderText);
            // The ETA row appears only when Eta has a value greater than zero.
            if (t.Eta is { } eta and > 0) Kv("Ankunft (ETA)", Fmt.Time(eta));
        }
        else
        {
            info.Children.Add(new TextBlock { Text = "Noch keine Daten von diesem Fahrzeug.", Style = Ui.St("DimText") });
        }
        orders.ItemsSource = data.Orders;
        Draw();
    }

    private void Draw()
    {
        if (data is null) return;
        // The track is always set. Its flag is true only with two or more points, while the truck
        // call below gets the opposite flag, so the two never both get true.
        map.SetTrack(data.TodayPoints, data.TodayPoints.Count > 1);
        if (data.Truck?.HasPosition == true) map.SetTrucks(new[] { data.Truck }, data.TodayPoints.Count <= 1);
    }

    /// <summary>
    /// Appends one label/value row to info, with a 170-pixel label column, so it is only meaningful
    /// between the clear and the end of LoadAsync.
    /// </summary>
    private void Kv(string k, string v)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock { Text = k, Style = Ui.St("DimText") });
        var value = new TextBlock { Text = v };
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        info.Children.Add(row);
    }
}

/*
 * Builds the start page: a row of key-figure tiles, a first-steps card, a truck grid and an
 * open-orders grid with their buttons. The constructor lays everything out once and subscribes to
 * the store's truck and order change events. Render then refills the tiles, headings and grid
 * sources from the store's current Summary, Trucks and OpenOrders. RefreshAsync lets callers
 * trigger the same redraw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>Startseite: Kennzahlen + die wichtigsten Fahrzeuge und Aufträge.</summary>
public sealed class OverviewView : ViewBase
{
    /// <summary>
    /// Emptied and refilled with fresh tiles on every Render, so it never keeps tiles from an
    /// earlier summary.
    /// </summary>
    private readonly WrapPanel tiles = new();
    /// <summary>
    /// Assigned once in the constructor. Render toggles its Visibility from the fleet count.
    /// </summary>
    private readonly Border firstSteps;
    private readonly DataGrid drivers = new() { MaxHeight = 420 };
    private readonly DataGrid orders = new() { MaxHeight = 420 };
    private readonly TextBlock driverHead = H2("Fahrer heute");
    private readonly TextBlock orderHead = H2("Offene Aufträge");

    /// <summary>
    /// Only builds controls and hooks events. The tiles and grids stay empty until a change event
    /// fires or RefreshAsync runs.
    /// </summary>
    public OverviewView(DataStore store) : base(store)
    {
        var root = new StackPanel();
        root.Children.Add(H1("Übersicht"));
        root.Children.Add(tiles);

        // Erststart: noch keine Fahrzeuge -> eine kurze Einweisung
        var howto = new StackPanel();
        howto.Children.Add(H2("Los geht's in drei Schritten"));
        howto.Children.Add(new TextBlock { Text = "1. Fahrer verbinden: unter „Fahrer & Fahrzeuge“ den QR-Code mit der Galravan-App scannen lassen.", Margin = new Thickness(0, 2, 0, 2) });
        howto.Children.Add(new TextBlock { Text = "2. Auftrag schicken: unter „Aufträge“ Kennzeichen wählen, Ziel angeben, absenden.", Margin = new Thickness(0, 2, 0, 2) });
        howto.Children.Add(new TextBlock { Text = "3. Live verfolgen: auf der „Live-Karte“ siehst du, wo deine LKW gerade sind.", Margin = new Thickness(0, 2, 0, 10) });
        // If Main is null, the null-conditional call skips navigation and the click does nothing.
        howto.Children.Add(Btn("Fahrer verbinden →", (_, _) => Main?.Show("drivers")));
        firstSteps = Card(howto);
        // Starts hidden, so the intro never flashes before the first Render has checked the fleet
        // size.
        firstSteps.Visibility = Visibility.Collapsed;
        root.Children.Add(firstSteps);

        drivers.Columns.Add(Col("", nameof(Truck.KindText), 110, false));
        drivers.Columns.Add(Col("Kennzeichen", nameof(Truck.Plate), 130, false));
        drivers.Columns.Add(Col("Fahrer", nameof(Truck.DriverText), 150, false));
        drivers.Columns.Add(BadgeCol("Status", nameof(Truck.StateLabel), nameof(Truck.StateColor), 120));
        drivers.Columns.Add(Col("Strecke heute", nameof(Truck.KmText), 110, false));
        drivers.Columns.Add(Col("Fahrzeit heute", nameof(Truck.DriveText), 120, false));
        drivers.Columns.Add(Col("Aktiver Auftrag", nameof(Truck.ActiveOrderText), double.NaN));
        // Acts only when a Truck row is selected. The driver window is opened by plate, not by the
        // row object.
        drivers.MouseDoubleClick += (_, _) => { if (drivers.SelectedItem is Truck t) DriverWindow.Open(Store, t.Plate); };
        var dc = new StackPanel();
        dc.Children.Add(driverHead);
        dc.Children.Add(drivers);
        dc.Children.Add(Dim("Doppelklick auf einen Fahrer zeigt Details, heutige Strecke und seine Aufträge.", 8));
        root.Children.Add(Card(dc));

        orders.Columns.Add(BadgeCol("Status", nameof(Order.StatusLabel), nameof(Order.StatusColor), 120));
        orders.Columns.Add(Col("LKW", nameof(Order.Plate), 120, false));
        orders.Columns.Add(Col("Kunde / Ziel", nameof(Order.TargetText), double.NaN));
        orders.Columns.Add(Col("Zeit", nameof(Order.TimeText), 110, false));
        orders.Columns.Add(Col("Geändert", nameof(Order.UpdatedText), 130, false));
        // The edit dialog is awaited inside the handler. Any refresh of this grid comes through
        // the OrdersChanged event, not from here.
        orders.MouseDoubleClick += async (_, _) => { if (orders.SelectedItem is Order o) await OrderDialog.EditAsync(Store, o); };
        var oc = new StackPanel();
        oc.Children.Add(orderHead);
        oc.Children.Add(orders);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.Add(Btn("➕ Neuer Auftrag", async (_, _) => await OrderDialog.CreateAsync(Store, "")));
        bar.Children.Add(Btn("Alle Aufträge →", (_, _) => Main?.Show("orders"), "Sec"));
        oc.Children.Add(bar);
        root.Children.Add(Card(oc));

        Content = Page(root);
        // Both events share one handler, so a change to either trucks or orders redraws the whole
        // page.
        Store.TrucksChanged += Render;
        Store.OrdersChanged += Render;
    }

    private void Render()
    {
        var s = Store.Summary;
        tiles.Children.Clear();
        tiles.Children.Add(Tile(s.Fleet.ToString(), "Fahrzeuge"));
        tiles.Children.Add(Tile(s.Online.ToString(), "live (letzte 5 Min.)", "#2E9E4F"));
        tiles.Children.Add(Tile(s.Driving.ToString(), "fahren gerade", "#1F5AA6"));
        tiles.Children.Add(Tile(s.PhonesOnline.ToString(), "Handys verbunden"));
        tiles.Children.Add(Tile(s.OpenOrders.ToString(), "offene Aufträge", "#E08A00"));
        tiles.Children.Add(Tile(Fmt.Km(s.KmTodayTotal), "gefahren heute"));
        // The intro card shows only while the fleet count is exactly zero and hides again once any
        // vehicle exists.
        firstSteps.Visibility = s.Fleet == 0 ? Visibility.Visible : Visibility.Collapsed;
        driverHead.Text = $"Fahrer heute ({Store.Trucks.Count})";
        // Sorts by Online descending, with ties broken by Plate. For example, online B, offline A
        // and online C are listed as B, C, A. ToList hands the grid a new list each time.
        drivers.ItemsSource = Store.Trucks.OrderByDescending(t => t.Online).ThenBy(t => t.Plate).ToList();
        orderHead.Text = $"Offene Aufträge ({Store.OpenOrders.Count})";
        // Bound to the store's collection itself; unlike the truck grid, it is not copied into a
        // sorted list.
        orders.ItemsSource = Store.OpenOrders;
    }

    /// <summary>
    /// Renders synchronously and returns an already-completed task.
    /// </summary>
    public override Task RefreshAsync() { Render(); return Task.CompletedTask; }
}

/*
 * Holds the fleet, order, place and company data that all views read, reloading each set through
 * the ApiClient and raising the matching change event after the new data is stored. For orders it
 * keeps the last seen status per ID, so LoadOpenOrdersAsync and CheckClosedAsync can report
 * changes through OrderStatusChanged along with the previous status. A failed request throws
 * before any property is replaced, so the old data stays and no event fires.
 */
namespace PelmeZa.Core;

/// <summary>Geteilte Daten aller Bildschirme.</summary>
public sealed class DataStore
{
    public ApiClient Api { get; }
    public AdminInfo Info { get; private set; } = new();
    public List<Truck> Trucks { get; private set; } = new();
    public TruckSummary Summary { get; private set; } = new();
    public List<Order> OpenOrders { get; private set; } = new();
    public List<Place> Places { get; private set; } = new();

    public event Action? InfoChanged;
    public event Action? TrucksChanged;
    public event Action? OrdersChanged;
    public event Action? PlacesChanged;
    public event Action<Order, string>? OrderStatusChanged;

    /// <summary>
    /// Holds the last seen status per order ID; loads and Remember fill it, and only
    /// CheckClosedAsync removes entries.
    /// </summary>
    private readonly Dictionary<string, string> lastStatus = new();
    /// <summary>
    /// Stays true until the first open-order load, which records statuses without raising
    /// OrderStatusChanged.
    /// </summary>
    private bool firstOrders = true;

    public DataStore(ApiClient api) { Api = api; }

    /// <summary>Kennzeichen im Auswahlfeld: Flotte plus Kennzeichen aus
    /// dem Firmenkonto, ob auf der Flotte oder nicht.</summary>
    public IEnumerable<string> Plates =>
        Trucks.Select(t => t.Plate).Concat(Info.AllowedPlates).Distinct().OrderBy(p => p);

    public async Task LoadInfoAsync()
    {
        Info = await Api.GetAsync<AdminInfo>("admin_info");
        Api.Company = Info.Company;
        InfoChanged?.Invoke();
    }

    public async Task LoadTrucksAsync()
    {
        var result = await Api.GetAsync<TrucksResult>("trucks");
        Trucks = result.Trucks;
        Summary = result.Summary;
        TrucksChanged?.Invoke();
    }

    /// <summary>Offene Aufträge laden und Statuswechsel melden.</summary>
    public async Task LoadOpenOrdersAsync()
    {
        var result = await Api.GetAsync<OrdersResult>("list_orders", "&open=1");
        OpenOrders = result.Orders;
        foreach (var o in result.Orders)
        {
            // For example, an order last seen as "A" and now reported as "B" raises the event with
            // previous "A"; an order seen for the first time is only recorded.
            if (lastStatus.TryGetValue(o.Id, out var previous) && previous != o.Status && !firstOrders)
                OrderStatusChanged?.Invoke(o, previous);
            lastStatus[o.Id] = o.Status;
        }
        firstOrders = false;
        OrdersChanged?.Invoke();
    }

    /// <summary>Aus der offenen Liste verschwundene Aufträge auf einen
    /// Abschluss prüfen und die Mitteilung nachreichen.</summary>
    public async Task CheckClosedAsync(IEnumerable<string> vanished)
    {
        var ids = vanished.ToHashSet();
        if (ids.Count == 0) return;
        var result = await Api.GetAsync<OrdersResult>("list_orders");
        // The unfiltered list is fetched to find each order's final status. IDs absent from it
        // stay in lastStatus, and no firstOrders check applies here.
        foreach (var o in result.Orders.Where(x => ids.Contains(x.Id)))
        {
            if (lastStatus.TryGetValue(o.Id, out var previous) && previous != o.Status)
                OrderStatusChanged?.Invoke(o, previous);
            lastStatus.Remove(o.Id);
        }
    }

    public async Task LoadPlacesAsync()
    {
        Places = (await Api.GetAsync<PlacesResult>("places")).Places;
        PlacesChanged?.Invoke();
    }

    /// <summary>
    /// Once a status is recorded here, the next load compares against it, so a change already
    /// recorded raises no event.
    /// </summary>
    public void Remember(string orderId, string status) => lastStatus[orderId] = status;
    public void NotifyOrdersChanged() => OrdersChanged?.Invoke();
}

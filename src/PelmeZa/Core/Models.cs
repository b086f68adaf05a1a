/*
 * Data classes for users, company settings, trucks and orders. Their settable properties carry the
 * raw fields, and their read-only properties format those fields for display through Fmt. Defaults
 * such as empty strings, new lists and new child objects keep the display properties from seeing
 * null where a field is never set. Order statuses are the lowercase German codes that Fmt's status
 * table and colors use.
 */
namespace PelmeZa.Core;

public class UserInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "member";
    public string Status { get; set; } = "";
    public long Created { get; set; }
    public long LastLogin { get; set; }
    public bool Me { get; set; }

    public bool IsOwner => Role == "owner";
    /// <summary>
    /// Every role other than "owner", including the default "member", is shown as "Disponent".
    /// </summary>
    public string RoleLabel => IsOwner ? "Inhaber" : "Disponent";
    public string StatusLabel => Status switch
    {
        "active" => "aktiv",
        "invited" => "eingeladen",
        "unconfirmed" => "nicht bestätigt",
        _ => Status,
    };
    public string LastLoginText => LastLogin > 0 ? Fmt.Time(LastLogin) : "–";
    /// <summary>
    /// An empty name for the current user gives "– (du)".
    /// </summary>
    public string NameText => (Name == "" ? "–" : Name) + (Me ? " (du)" : "");
}

public class LoginResult
{
    public bool Ok { get; set; }
    public string Csrf { get; set; } = "";
    public string Company { get; set; } = "";
    public UserInfo User { get; set; } = new();
}

public class AdminInfo
{
    public string Company { get; set; } = "";
    public long Logo { get; set; }
    public long Photo { get; set; }
    public string PhotoSrc { get; set; } = "";
    public string CompanyUrl { get; set; } = "";
    public string AppToken { get; set; } = "";
    public string AppTokenDisplay { get; set; } = "";
    public bool Beta { get; set; }
    public bool ShareMap { get; set; }
    public int TrackDays { get; set; } = 14;
    public string LicenseKey { get; set; } = "";
    public string LicenseSource { get; set; } = "";
    public string LicenseKeySetting { get; set; } = "";
    public List<string> AllowedPlates { get; set; } = new();
    public UserInfo User { get; set; } = new();
    public string Contact { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    public string ConnectLink { get; set; } = "";
    public string BetaLabel { get; set; } = "";
}

public class Truck
{
    public string Plate { get; set; } = "";
    public string Driver { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Tracking { get; set; } = "";
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public int? Speed { get; set; }
    public int? Heading { get; set; }
    public long? Eta { get; set; }
    public string? OrderId { get; set; }
    public long? UpdatedAt { get; set; }
    public long? ConnectedAt { get; set; }
    public long LastSeen { get; set; }
    public bool Online { get; set; }
    public long? LastContact { get; set; }
    public bool PhoneOnline { get; set; }
    public string? OrderCustomer { get; set; }
    public string? OrderCity { get; set; }
    public string? OrderStatus { get; set; }
    public string? OrderReference { get; set; }
    public double KmToday { get; set; }
    public int DriveMinToday { get; set; }
    public bool External { get; set; }
    public string? NaviId { get; set; }

    /// <summary>Kennzeichnung fremder Fahrer.</summary>
    public string KindText => External ? "🔗 Fremdfahrer" : "";

    /// <summary>
    /// When Online is false the state is always "offline", whatever Tracking holds. When online, an
    /// empty Tracking counts as "live". For example, Online with Tracking "pause" gives "Pause" in
    /// orange.
    /// </summary>
    public string State => Online ? (Tracking is { Length: > 0 } t ? t : "live") : "offline";
    /// <summary>
    /// Unknown tracking codes are shown as they are.
    /// </summary>
    public string StateLabel => Fmt.TrackingLabel.TryGetValue(State, out var l) ? l : State;
    public string StateColor => State switch
    {
        "live" => "#2E9E4F",
        "pause" => "#E08A00",
        _ => "#8A96A3",
    };
    public string DriverText => Driver == "" ? "–" : Driver;
    public string KmText => Fmt.Km(KmToday);
    public string DriveText => Fmt.Minutes(DriveMinToday);
    public string PhoneText => PhoneOnline ? "📱 verbunden" + (AppVersion != "" ? " · " + AppVersion : "") : "offline";
    /// <summary>
    /// A missing or zero timestamp shows "–".
    /// </summary>
    public string LastPosText => UpdatedAt is { } u && u > 0 ? Fmt.Time(u) : "–";
    /// <summary>
    /// Speed is hidden while the truck is offline, even if a value is present.
    /// </summary>
    public string SpeedText => Online && Speed is { } v ? v + " km/h" : "–";

    /// <summary>Aktueller Auftrag aus dem Sendungsstatus.</summary>
    public string ActiveOrderText
    {
        get
        {
            // Missing or closed orders show "–".
            if (string.IsNullOrEmpty(OrderId) || OrderStatus is null or "abgelehnt" or "erledigt" or "storniert") return "–";
            // A null part concatenates as empty, and Trim drops the joining space. Customer
            // "Müller" with no city and status "unterwegs" gives "Unterwegs: Müller". With neither
            // part present, the reference is used instead; if that is also missing, only the
            // status label is shown.
            var what = (OrderCustomer + " " + OrderCity).Trim();
            if (what == "" && !string.IsNullOrEmpty(OrderReference)) what = "Ref. " + OrderReference;
            return what == "" ? Fmt.StatusLabel(OrderStatus) : Fmt.StatusLabel(OrderStatus) + ": " + what;
        }
    }

    public bool HasPosition => Lat != null && Lon != null;
}

public class TruckSummary
{
    public int Fleet { get; set; }
    public int Online { get; set; }
    public int Driving { get; set; }
    public int PhonesOnline { get; set; }
    public int OpenOrders { get; set; }
    public double KmTodayTotal { get; set; }
    public long DayStart { get; set; }
}

public class TrucksResult
{
    public List<Truck> Trucks { get; set; } = new();
    public TruckSummary Summary { get; set; } = new();
    public long Now { get; set; }
}

public class Order
{
    public string Id { get; set; } = "";
    public string Plate { get; set; } = "";
    public string Type { get; set; } = "zustellung";     // zustellung | abholung
    public string Reference { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Street { get; set; } = "";
    public string Zip { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "DE";
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public string TimeFrom { get; set; } = "";
    public string TimeTo { get; set; } = "";
    public string Goods { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Note { get; set; } = "";
    public string Status { get; set; } = "neu";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
    public bool HasImage { get; set; }
    public string RecipientEmail { get; set; } = "";
    public bool TrackValid { get; set; }
    public string TrackUrl { get; set; } = "";
    public string TrackReason { get; set; } = "";
    public long TrackUntil { get; set; }
    public long TrackMailed { get; set; }

    public string StatusLabel => Fmt.StatusLabel(Status);
    public string StatusColor => Fmt.StatusColor(Status);
    /// <summary>
    /// Every type other than "abholung" is labeled "Zustellung".
    /// </summary>
    public string TypeLabel => Type == "abholung" ? "Abholung" : "Zustellung";

    public string TargetText
    {
        get
        {
            // Trim removes the joining space when Zip or City is empty.
            var place = string.Join(" ", new[] { Zip, City }).Trim();
            var what = Customer != "" ? Customer : Reference != "" ? "Ref. " + Reference : TypeLabel;
            // The location falls back from street and place to map coordinates with four decimals,
            // then to a hint about the delivery note photo. Customer "", Reference "A12" and Zip
            // "10115" give "Ref. A12 – 10115".
            var where = string.Join(", ", new[] { Street, place }.Where(x => x != ""));
            if (where == "" && Lat != null) where = $"Kartenpunkt {Lat:0.0000}, {Lon:0.0000}";
            if (where == "" && HasImage) where = "Adresse aus dem Lieferschein-Foto";
            return where == "" ? what : what + " – " + where;
        }
    }

    public string TimeText => TimeFrom == "" && TimeTo == ""
        ? "–"
        : (TimeFrom + "–" + TimeTo).Trim('–');

    public string CreatedText => Fmt.Time(CreatedAt);
    public string UpdatedText => Fmt.Time(UpdatedAt);
    /// <summary>
    /// These are the same three closed statuses for which Truck.ActiveOrderText shows no order.
    /// </summary>
    public bool IsOpen => Status is not ("erledigt" or "storniert" or "abgelehnt");

    public string ImageText => HasImage ? "🖼" : "";
}

public class OrdersResult
{
    public List<Order> Orders { get; set; } = new();
}

public class OrderEvent
{
    public string Status { get; set; } = "";
    public string? Note { get; set; }
    public string? Driver { get; set; }
    public double? Lat { get; set; }
    public double? Lon { get; set; }
    public long CreatedAt { get; set; }

    /// <summary>
    /// Builds text such as "heute 14:05 · Geladen – note (driver)"; the note and driver parts are
    /// left out when empty.
    /// </summary>
    public string Text => $"{Fmt.Time(CreatedAt)} · {Fmt.StatusLabel(Status)}{(string.IsNullOrEmpty(Note) ? "" : " – " + Note)}{(string.IsNullOrEmpty(Driver) ? "" : " (" + Driver + ")")}";
}

public class EventsResult
{
    public List<OrderEvent> Events { get; set; } = new();
}

/*
 * Data classes for places, trip releases, users, track evaluations and creation results. Each
 * collection and string property starts out empty rather than null, so callers can read them
 * without null checks. Several read-only properties turn the raw fields into display text or
 * colours. Place and LinkInfo use the Fmt helpers for the kind label and the time formatting.
 */
namespace PelmeZa.Core
{
    /// <summary>Ort auf der Karte</summary>
    public class Place
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>Art des Ortes, z. B. LOAD</summary>
        public string Kind { get; set; } = "LOAD";
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string Werk { get; set; } = "";
        public string Note { get; set; } = "";
        public string CreatedBy { get; set; } = "";
        public long CreatedAt { get; set; }

        /// <summary>
        /// If Kind has no entry in Fmt.PlaceKinds, the raw Kind string is shown as the label.
        /// </summary>
        public string KindLabel => Fmt.PlaceKinds.TryGetValue(Kind, out var l) ? l : Kind;
        /// <summary>
        /// The Werk is appended in parentheses only when it is not empty. For example, Name "Halle
        /// 3" with Werk "Nord" gives "Halle 3 (Nord)", and Werk "" gives "Halle 3".
        /// </summary>
        public string Title => Werk != "" ? Name + " (" + Werk + ")" : Name;
        /// <summary>
        /// Joins the label, the optional note, the creator and the formatted creation time with " ·
        /// ". An empty note drops its separator too, so the result never has a double dot.
        /// </summary>
        public string Sub => $"{KindLabel}{(Note != "" ? " · " + Note : "")} · {CreatedBy} {Fmt.Time(CreatedAt)}";
    }

    public class PlacesResult
    {
        public System.Collections.Generic.List<Place> Places { get; set; } = new();
    }

    // ===== Fahrtfreigaben =====
    public class LinkInfo
    {
        public long Id { get; set; }
        public string NaviId { get; set; } = "";
        public string Plate { get; set; } = "";
        public string Driver { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>pending | active | declined</summary>
        public string Status { get; set; } = "";
        public string StatusLabel { get; set; } = "";
        public bool Current { get; set; }
        public long Created { get; set; }
        public long Answered { get; set; }
        public long NaviSeen { get; set; }

        /// <summary>
        /// Only "pending" and "active" count as open. "declined" and any unknown status count as
        /// closed.
        /// </summary>
        public bool IsOpen => Status == "pending" || Status == "active";
        /// <summary>
        /// Any status other than the three known ones falls back to the grey colour.
        /// </summary>
        public string StatusColor => Status switch
        { "active" => "#2E9E4F", "pending" => "#E08A00", "declined" => "#C62828", _ => "#8A96A3" };
        /// <summary>
        /// Shows a dash unless the status is "active". For active links, Current decides which of
        /// the two texts appears.
        /// </summary>
        public string TrackingText => Status != "active" ? "–" : (Current ? "fährt gerade für euch" : "fährt gerade nicht für euch");
        /// <summary>
        /// Answered is used once it is above zero. An unanswered link (Answered 0) shows its
        /// Created time instead.
        /// </summary>
        public string SinceText => Fmt.Time(Answered > 0 ? Answered : Created);
        /// <summary>
        /// A note is shown only together with a driver. With an empty Driver the text is a dash,
        /// even if a note exists.
        /// </summary>
        public string DriverText => Driver == "" ? "–" : (Driver + (Note != "" ? " · " + Note : ""));
    }

    public class LinksResult
    {
        public System.Collections.Generic.List<LinkInfo> Links { get; set; } = new();
    }

    // ===== Benutzer =====
    public class UsersResult
    {
        public bool CanManage { get; set; }
        public System.Collections.Generic.List<UserInfo> Users { get; set; } = new();
    }

    // ===== Auswertung =====
    /// <summary>Fahrstrecke, Fahrzeit und Streckenpunkte</summary>
    public class TrackResult
    {
        public double Km { get; set; }
        public int DriveMin { get; set; }
        /// <summary>
        /// Each entry is one point as a double array. The shape of the array is not checked here.
        /// </summary>
        public System.Collections.Generic.List<double[]> Points { get; set; } = new();
        public long From { get; set; }
        public long To { get; set; }
    }

    /// <summary>Fahrstrecke / Fahrzeit von heute</summary>
    public class DayStats
    {
        public double KmToday { get; set; }
        public int DriveMinToday { get; set; }
        /// <summary>Tagesbeginn</summary>
        public long DayStart { get; set; }
    }
    /// <summary>Die Auswertung eines Fahrers</summary>
    public class DriverStats
    {
        /// <summary>
        /// Null when no truck is attached to this driver.
        /// </summary>
        public Truck? Truck { get; set; }
        public string Plate { get; set; } = "";
        public DayStats Stats { get; set; } = new();
        /// <summary>Aufträge des Fahrers</summary>
        public System.Collections.Generic.List<Order> Orders { get; set; } = new();
        /// <summary>Heutige Spur (Lat/Lon)</summary>
        public System.Collections.Generic.List<double[]> TodayPoints { get; set; } = new();
    }

    // ===== Benutzer anlegen =====
    /// <summary>Ergebnis beim Anlegen eines Benutzers</summary>
    public class AddUserResult
    {
        public bool Ok { get; set; }
        public long Id { get; set; }
        public string Login { get; set; } = "";
        public string Link { get; set; } = "";
        public string LoginUrl { get; set; } = "";
        /// <summary>Ist der Nutzer sofort aktiv?</summary>
        public bool Active { get; set; }
        public bool MailSent { get; set; }
    }

    // ===== Fahrtfreigabe =====
    /// <summary>Ergebnis beim Anlegen einer Fahrtfreigabe</summary>
    public class LinkResult
    {
        public bool Ok { get; set; }
        public bool MailSent { get; set; }
        public long TrackUntil { get; set; }
        public string Link { get; set; } = "";
        public string TrackUrl { get; set; } = "";
        public string AppToken { get; set; } = "";
        public string Id { get; set; } = "";
    }
}

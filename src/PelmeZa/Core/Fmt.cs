/*
 * Turns Unix-second timestamps, distances, durations and server status codes into German display
 * text. Times are converted into a Western European time zone that is looked up once when the type
 * loads, so "heute", "gestern" and clock times follow that zone rather than the PC's zone. If the
 * zone can't be found, the PC's local zone is used instead. StatusLabel returns codes that are not
 * in the table unchanged.
 */
using System.Globalization;

namespace PelmeZa.Core;

/// <summary>Anzeige-Formatierung.</summary>
public static class Fmt
{
    private static readonly TimeZoneInfo Berlin = FindBerlin();

    /// <summary>
    /// Any failure to resolve the Windows zone ID falls back to the local zone, so the static
    /// initializer never throws.
    /// </summary>
    private static TimeZoneInfo FindBerlin()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"); }
        catch { return TimeZoneInfo.Local; }
    }

    public static DateTime Local(long unix) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime, Berlin);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public static string Time(long unix)
    {
        // Zero or negative means no timestamp was ever set.
        if (unix <= 0) return "–";
        var d = Local(unix);
        var today = Local(Now).Date;
        // Both dates come from the same zone, so a timestamp at 23:30 on the previous day in that
        // zone gives "gestern 23:30"; anything older gets the full date.
        if (d.Date == today) return "heute " + d.ToString("HH:mm");
        if (d.Date == today.AddDays(-1)) return "gestern " + d.ToString("HH:mm");
        return d.ToString("dd.MM.yyyy HH:mm");
    }

    public static string Ago(long unix)
    {
        if (unix <= 0) return "noch nie";
        // Future timestamps are clamped to 0 and read "gerade eben". Integer division truncates:
        // 5400 s gives 5400/3600 = 1, so the text is "vor 1 Std.".
        var diff = Math.Max(0, Now - unix);
        if (diff < 60) return "gerade eben";
        if (diff < 3600) return $"vor {diff / 60} Min.";
        if (diff < 86400) return $"vor {diff / 3600} Std.";
        return $"vor {diff / 86400} Tag(en)";
    }

    /// <summary>
    /// Below 10 km one decimal is shown with the German comma, so 7.26 gives "7,3 km". From 10 km
    /// on, whole numbers are shown, so 12.6 gives "13 km".
    /// </summary>
    public static string Km(double km) =>
        km.ToString(km < 10 ? "0.0" : "0", CultureInfo.GetCultureInfo("de-DE")) + " km";

    /// <summary>
    /// The minutes are zero-padded: 65 gives "1 h 05 min", 135 gives "2 h 15 min" and 5 gives "5
    /// min".
    /// </summary>
    public static string Minutes(int min) =>
        min <= 0 ? "–" : min < 60 ? $"{min} min" : $"{min / 60} h {min % 60:00} min";

    public static readonly Dictionary<string, string> Status = new()
    {
        ["neu"] = "Neu",
        ["angenommen"] = "Angenommen",
        ["abgelehnt"] = "Abgelehnt",
        ["geladen"] = "Geladen",
        ["unterwegs"] = "Unterwegs",
        ["angekommen"] = "Angekommen",
        ["erledigt"] = "Erledigt",
        ["problem"] = "Problem",
        ["storniert"] = "Storniert",
    };

    public static string StatusLabel(string? s) =>
        s != null && Status.TryGetValue(s, out var v) ? v : s ?? "–";

    /// <summary>
    /// The default branch also catches null and any unknown code.
    /// </summary>
    public static string StatusColor(string? s) => s switch
    {
        "angekommen" or "erledigt" => "#2E9E4F",
        "abgelehnt" or "problem" => "#C62828",
        "storniert" => "#8A96A3",
        _ => "#1F5AA6",                                    // neu / angenommen / geladen / unterwegs
    };

    /// <summary>
    /// Keys match the values produced by Truck.State.
    /// </summary>
    public static readonly Dictionary<string, string> TrackingLabel = new()
    {
        ["live"] = "unterwegs",
        ["pause"] = "Pause",
        ["aus"] = "kein Tracking",
        ["offline"] = "offline",
    };

    /// <summary>Wegpunkt-Arten mit Symbol (📦🗺🚧🏭⚖🅿📍).</summary>
    public static readonly Dictionary<string, string> PlaceKinds = new()
    {
        ["LOAD"] = "📦 Ladestelle",
        ["AREA"] = "🗺 Werksteil",
        ["GATE"] = "🚧 Tor / Pforte",
        ["HALL"] = "🏭 Halle / Gebäude",
        ["WEIGH"] = "⚖ Waage",
        ["PARKING"] = "🅿 LKW-Parkplatz",
        ["OTHER"] = "📍 Sonstiges",
    };
}

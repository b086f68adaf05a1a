/*
 * Hosts a local HTML map page in a WebView2 control and connects it both ways. Outbound, the
 * public methods build calls on the page's spedi object, with JSON or invariant-culture arguments,
 * and pass them through Run, which queues them until the page posts a "ready" message. Inbound,
 * OnMessage parses the JSON web messages by their "type" field and raises the matching .NET event.
 * Initialisation starts on the first Loaded event, and all instances share one WebView2
 * environment.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>
/// Live-Karte: bettet das Karten-Script (map.html) über WebView2 ein.
/// Online-Flotte, Auftrags-Ziele, Tracks, Picker.
/// </summary>
public sealed class MapView : Grid
{
    private readonly WebView2 web = new();
    /// <summary>
    /// Scripts issued before the page reported "ready". They are replayed in their original order.
    /// </summary>
    private readonly Queue<string> pending = new();
    /// <summary>
    /// Static, so every MapView reuses the same environment task and cache folder.
    /// </summary>
    private static Task<CoreWebView2Environment>? env;
    /// <summary>
    /// Set only by the page's "ready" message.
    /// </summary>
    private bool ready;
    private bool initStarted;

    public event Action<double, double>? Picked;       // Klick im Pick-Modus
    public event Action<double, double>? Clicked;      // normaler Klick
    public event Action<string>? TruckClicked;         // Kennzeichen
    public event Action<string>? PlaceClicked;         // Ziel-Id
    public event Action? MapReady;                     // Karte fertig geladen

    public MapView()
    {
        Children.Add(web);
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // Loaded can fire again when the control is re-added to the visual tree. This flag keeps
        // the WebView from being initialised a second time.
        if (initStarted) return;
        initStarted = true;
        try
        {
            // gemeinsamer Datenordner für den WebView2-Cache (nicht ins EXE-Verzeichnis)
            env ??= CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Config.DataDir, "WebView2"), null);
            await web.EnsureCoreWebView2Async(await env);
        }
        catch (Exception)
        {
            // When setup fails, the web view is replaced by a hint text and no handlers are
            // attached. ready stays false, so Run only queues from then on.
            Children.Clear();
            Children.Add(new TextBlock
            {
                Text = "Die Karte braucht die „Microsoft Edge WebView2 Runtime“ " +
                       "(bei Windows 10/11 normalerweise schon dabei).\n" +
                       "Download: https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                Margin = new Thickness(20), Foreground = Ui.Res("Dim")
            });
            return;
        }

        var c = web.CoreWebView2;
        c.Settings.AreDefaultContextMenusEnabled = false;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        // New-window requests are cancelled and the link is handed to Ui.OpenUrl instead.
        c.NewWindowRequested += (_, e) => { e.Handled = true; Ui.OpenUrl(e.Uri); };
        c.WebMessageReceived += OnMessage;

        // Maps the WebAssets folder to a virtual HTTPS host so that map.html and its files load
        // from disk.
        c.SetVirtualHostNameToFolderMapping("karte.galravan.local",
            WebAssets.Dir, CoreWebView2HostResourceAccessKind.Allow);

        web.Source = new Uri("https://karte.galravan.local/map.html?style=" +
                             Uri.EscapeDataString(Config.MapStyle));
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            // A missing "type" or a malformed field throws, and the catch below swallows it.
            // Unknown types fall through without effect.
            switch (root.GetProperty("type").GetString() ?? "")
            {
                case "ready":
                    ready = true;
                    while (pending.Count > 0) web.ExecuteScriptAsync(pending.Dequeue());
                    MapReady?.Invoke();
                    break;
                case "pick":
                    Picked?.Invoke(root.GetProperty("lat").GetDouble(), root.GetProperty("lon").GetDouble());
                    break;
                case "click":
                    Clicked?.Invoke(root.GetProperty("lat").GetDouble(), root.GetProperty("lon").GetDouble());
                    break;
                case "truck":
                    TruckClicked?.Invoke(root.GetProperty("plate").GetString() ?? "");
                    break;
                case "place":
                    PlaceClicked?.Invoke(root.GetProperty("id").GetString() ?? "");
                    break;
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// If the core is not there yet, the script is queued even after ready.
    /// </summary>
    private void Run(string js)
    {
        if (ready && web.CoreWebView2 != null) web.ExecuteScriptAsync(js);
        else pending.Enqueue(js);
    }

    /// <summary>
    /// JSON output is a valid JavaScript literal, so strings arrive quoted and escaped.
    /// </summary>
    private static string J(object? o) => JsonSerializer.Serialize(o);
    /// <summary>
    /// Uses the invariant culture, so 48.5 becomes "48.5" and not "48,5", which would split one
    /// argument into two. A null value becomes "null".
    /// </summary>
    private static string N(double? d) =>
        d?.ToString(CultureInfo.InvariantCulture) ?? "null";
    /// <summary>
    /// bool.ToString gives "True", which is not valid JavaScript.
    /// </summary>
    private static string B(bool b) => b ? "true" : "false";

    // ---- API ----------------------------------------------------------

    public void SetTrucks(IEnumerable<Truck> trucks, bool fit)
    {
        var list = new List<object>();
        foreach (var t in trucks)
        {
            // Trucks without a position are left out of the map entirely.
            if (!t.HasPosition) continue;
            // Every text is HTML-encoded through Esc before it goes into the popup markup. The
            // speed is shown only when the truck is online and a speed is known.
            string popup =
                $"<b>{Esc(t.Plate)}</b>{(t.Driver != "" ? " · " + Esc(t.Driver) : "")}<br>" +
                $"{Esc(t.StateLabel)}{(t.Online && t.Speed is { } v ? $" · {v} km/h" : "")}" +
                $"<br>heute {Esc(t.KmText)} · {Esc(t.DriveText)}" +
                (string.IsNullOrEmpty(t.OrderId) ? "" : "<br>" + Esc(t.ActiveOrderText)) +
                $"<br><span style='color:#5f6b7a'>Position {Esc(t.LastPosText)}</span>";
            list.Add(new
            {
                plate = t.Plate, lat = t.Lat, lon = t.Lon,
                heading = t.Heading, moving = t.Online && (t.Speed ?? 0) > 3,
                color = t.StateColor, popup
            });
        }
        Run($"spedi.setTrucks({J(list)},{B(fit)})");
    }

    public void SelectTruck(string plate) => Run($"spedi.select({J(plate)})");
    public void FitTrucks() => Run("spedi.fitTrucks()");

    public void SetPlaces(IEnumerable<Place> places)
    {
        var list = new List<object>();
        foreach (var p in places)
            list.Add(new { id = p.Id, name = p.Name, kind = p.Kind, werk = p.Werk,
                note = p.Note, lat = p.Lat, lon = p.Lon });
        Run($"spedi.setPlaces({J(list)})");
    }

    public void FitPlaces() => Run("spedi.fitPlaces()");

    /// <summary>
    /// Each double[] is serialised as a nested JSON array, for example [[48.1,11.5],[48.2,11.6]].
    /// </summary>
    public void SetTrack(IEnumerable<double[]> points, bool fit) =>
        Run($"spedi.setTrack({J(points)},{B(fit)})");

    public void SetPickMode(bool on) => Run("spedi.setPickMode(" + B(on) + ")");

    /// <summary>
    /// A null lat or lon is passed to the page as JavaScript null.
    /// </summary>
    public void SetPick(double? lat, double? lon, bool fly) =>
        Run($"spedi.setPick({N(lat)},{N(lon)},{B(fly)})");

    public void FlyTo(double lat, double lon, int zoom = 14) =>
        Run($"spedi.flyTo({N(lat)},{N(lon)},{zoom})");

    /// <summary>
    /// A null string is encoded as an empty string.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s ?? "");
}

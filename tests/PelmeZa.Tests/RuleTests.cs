/*
 * These tests check client rules in four groups: ApiClient error handling, DataStore change
 * detection and plate list, license tokens with SecureStore, and the display texts in Fmt and the
 * model classes. The first two groups talk to the server from ServerTest. LicenseTests and
 * ModelTests need none. Offline cases point PELMEZA_SITE at ClosedSite so that requests cannot
 * connect.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelmeZa.Core;
using Xunit;

namespace PelmeZa.Tests;

/// <summary>ApiClient: Fehlertexte, abgelaufene Sitzung, Lizenzfehler, kein Server.</summary>
public sealed class ApiClientTests : ServerTest
{
    [Fact]
    public async Task ServerErrorTextReachesTheException()
    {
        // The server's 400 reply text must arrive unchanged as the exception's Message.
        var api = await LoginAsync();
        var e = await Assert.ThrowsAsync<ApiException>(() =>
            api.PostAsync("add_place", new { name = " ", kind = "LOAD", werk = "", note = "", lat = 51.0, lon = 7.0 }));
        Assert.Equal((400, "Bitte einen Namen eingeben."), (e.Status, e.Message));
    }

    [Fact]
    public async Task LoginFailuresDoNotRaiseSessionExpired()
    {
        var api = new ApiClient();
        int expired = 0;
        api.SessionExpired += () => expired++;
        // A wrong password gives 401, and an empty license token gives 402. Neither failure may
        // raise SessionExpired or set a Csrf value.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(Owner, "falsch-falsch", "desktop-token"));
        Assert.Equal((401, "Name oder Passwort falsch."), (wrong.Status, wrong.Message));
        var noLicense = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(Owner, OwnerPassword, ""));
        Assert.Equal(402, noLicense.Status);
        Assert.Equal(0, expired);
        Assert.Equal("", api.Csrf);
    }

    [Fact]
    public async Task NoServerGivesStatusZero()
    {
        var api = await LoginAsync();
        // The site is switched after login, and the next request must fail with Status 0.
        // GetPhotoAsync gives null instead of throwing.
        Environment.SetEnvironmentVariable("PELMEZA_SITE", ClosedSite());
        Assert.Equal(0, (await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<TrucksResult>("trucks"))).Status);
        Assert.Null(await api.GetPhotoAsync());
    }
}

/// <summary>DataStore: Statuswechsel-Meldungen und Kennzeichen-Auswahl.</summary>
public sealed class DataStoreTests : ServerTest
{
    [Fact]
    public async Task StateChangesAreReportedOnlyAfterTheFirstLoadWithThePreviousState()
    {
        var store = new DataStore(await LoginAsync());
        var changes = new List<(string Id, string Status, string Old)>();
        store.OrderStatusChanged += (o, old) => changes.Add((o.Id, o.Status, old));
        // The first load only records statuses. 1004 is already angenommen there, so it is not
        // reported even though Remember said neu.
        store.Remember("1004", "neu");
        await store.LoadOpenOrdersAsync();                       // 1004 steht auf "angenommen": keine Meldung beim ersten Laden
        Assert.Empty(changes);

        Server.SetOrderStatus("1004", "geladen");
        // Two loads after one change must give exactly one report, with angenommen as the previous
        // status.
        await store.LoadOpenOrdersAsync();
        await store.LoadOpenOrdersAsync();
        Assert.Equal(("1004", "geladen", "angenommen"), Assert.Single(changes));
    }

    [Fact]
    public async Task VanishedOrdersAreReportedThroughCheckClosed()
    {
        var store = new DataStore(await LoginAsync());
        var changes = new List<(string Id, string Status, string Old)>();
        store.OrderStatusChanged += (o, old) => changes.Add((o.Id, o.Status, old));
        // An order that leaves the open list is not reported by the load. CheckClosedAsync looks
        // it up and reports it once with its last known status, even when called twice.
        await store.LoadOpenOrdersAsync();
        Server.SetOrderStatus("1001", "erledigt");
        await store.LoadOpenOrdersAsync();
        Assert.DoesNotContain(store.OpenOrders, o => o.Id == "1001");
        Assert.Empty(changes);

        await store.CheckClosedAsync(new[] { "1001" });
        await store.CheckClosedAsync(new[] { "1001" });
        Assert.Equal(("1001", "erledigt", "unterwegs"), Assert.Single(changes));
    }

    [Fact]
    public async Task PlatesMergeFleetAndAllowedPlates()
    {
        var store = new DataStore(await LoginAsync());
        // Plates merges the fleet plates with the allowed plates, sorted and without duplicates.
        // DU-GR 101 is in both lists but appears once.
        await store.Api.PostAsync("company_settings", new { allowed_plates = "WES-Z 9\nDU-GR 101" });
        await store.LoadInfoAsync();
        await store.LoadTrucksAsync();
        Assert.Equal(new[] { "DU-GR 101", "DU-GR 202", "E-LK 303", "KR-XY 44", "WES-Z 9" }, store.Plates);
    }
}

/// <summary>LicenseService und SecureStore, ohne Stand-in-Server.</summary>
public sealed class LicenseTests
{
    /// <summary>
    /// This is base64url without padding, the encoding of the token parts.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Payload(object o) => B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o)));

    [Fact]
    public void ForgedOrMalformedTokensFailTheSignatureCheck()
    {
        // The payload is signed with a freshly generated P-256 key. SignatureOk must reject that
        // signature, a short one, a token without a signature and one with three parts.
        var payload = Payload(new { type = "desktop", device = LicenseService.MachineId, exp = Fmt.Now + 86400 });
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var forged = B64Url(other.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.False(LicenseService.SignatureOk(payload + "." + forged));
        Assert.False(LicenseService.SignatureOk(payload + ".AAAA"));
        Assert.False(LicenseService.SignatureOk(payload));
        Assert.False(LicenseService.SignatureOk("a.b.c"));
    }

    [Fact]
    public void PayloadIsReadFromTheToken()
    {
        // Only the part before the dot is decoded, so a dummy signature is enough. TokenExp falls
        // back to 0 when no payload can be read.
        var token = Payload(new { exp = 1893456000L, type = "desktop" }) + ".sig";
        Assert.Equal("desktop", LicenseService.Payload(token)?.GetProperty("type").GetString());
        Assert.Equal(1893456000L, new LicenseState { Token = token }.TokenExp);
        Assert.Null(LicenseService.Payload("kein-token"));
        Assert.Equal(0, new LicenseState { Token = "kein-token" }.TokenExp);
    }

    [Fact]
    public async Task OfflineRefreshKeepsOnlyAUsableToken()
    {
        // The token's signature is not genuine, so offline it cannot be used. The key must still
        // stay in Current for a later attempt, and Forget resets the static state at the end.
        Environment.SetEnvironmentVariable("PELMEZA_SITE", ServerTest.ClosedSite());
        var token = Payload(new { type = "desktop", device = LicenseService.MachineId, exp = Fmt.Now + 86400 }) + ".AAAA";
        SecureStore.Save("lizenz", JsonSerializer.Serialize(new LicenseState { Key = "K-2", Token = token }));
        LicenseService.Load();

        var r = await LicenseService.RefreshAsync();
        Assert.Equal((false, true, "offline"), (r.Ok, r.Offline, r.Code));   // Token nicht echt: offline nicht nutzbar
        Assert.Equal("K-2", LicenseService.Current?.Key);                    // bleibt für den nächsten Versuch
        LicenseService.Forget();
    }

    [Fact]
    public void SecureStoreRoundTripAndStableMachineId()
    {
        // Text with non-ASCII letters must survive the round trip. After Delete, Load gives null.
        SecureStore.Save("probe", "geheim äöü");
        Assert.Equal("geheim äöü", SecureStore.Load("probe"));
        SecureStore.Delete("probe");
        Assert.Null(SecureStore.Load("probe"));

        var id = LicenseService.MachineId;
        // MachineId is 32 lowercase hex characters and must be the same on every read.
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, LicenseService.MachineId);
    }
}

/// <summary>Anzeige-Regeln in Fmt und den Datenklassen.</summary>
public sealed class ModelTests
{
    [Fact]
    public void FmtMinutesKmAndAgo()
    {
        // Minutes shows 0 as –, and 125 as 2 h 05 min with two-digit minutes. Km gives one decimal
        // with a comma for 5.46 and whole kilometres for 12.4. Ago rounds down: 150 s reads vor 2
        // Min. and 7300 s reads vor 2 Std.
        Assert.Equal(new[] { "–", "45 min", "2 h 05 min" }, new[] { 0, 45, 125 }.Select(Fmt.Minutes));
        Assert.Equal(new[] { "5,5 km", "12 km" }, new[] { 5.46, 12.4 }.Select(Fmt.Km));
        long now = Fmt.Now;
        Assert.Equal(new[] { "noch nie", "gerade eben", "vor 2 Min.", "vor 2 Std.", "vor 3 Tag(en)" },
            new[] { 0, now - 30, now - 150, now - 7300, now - 3 * 86400 - 100 }.Select(Fmt.Ago));
    }

    [Fact]
    public void StatusLabelAndColor()
    {
        // Known statuses get a capitalized label, unknown ones pass through unchanged and null
        // gives –.
        Assert.Equal(new[] { "Unterwegs", "xyz", "–" }, new[] { "unterwegs", "xyz", null }.Select(Fmt.StatusLabel));
        Assert.Equal(new[] { "#2E9E4F", "#C62828", "#8A96A3", "#1F5AA6" },
            new[] { "erledigt", "problem", "storniert", "neu" }.Select(Fmt.StatusColor));
    }

    [Fact]
    public void TruckStateAndActiveOrder()
    {
        // State is offline whenever Online is false, whatever Tracking says. Without Tracking, an
        // online truck is live.
        Assert.Equal("offline", new Truck { Online = false, Tracking = "live" }.State);
        var p = new Truck { Online = true, Tracking = "pause" };
        Assert.Equal(("pause", "Pause", "#E08A00"), (p.State, p.StateLabel, p.StateColor));
        Assert.Equal("live", new Truck { Online = true }.State);

        // ActiveOrderText needs an OrderId and an unfinished status. It then adds the customer
        // with city, or Ref. with the reference, or the label alone.
        Assert.Equal("–", new Truck { OrderStatus = "geladen" }.ActiveOrderText);
        Assert.Equal("–", new Truck { OrderId = "1", OrderStatus = "erledigt", OrderCustomer = "Müller" }.ActiveOrderText);
        Assert.Equal("Geladen: Müller Duisburg", new Truck { OrderId = "1", OrderStatus = "geladen", OrderCustomer = "Müller", OrderCity = "Duisburg" }.ActiveOrderText);
        Assert.Equal("Unterwegs: Ref. R-1", new Truck { OrderId = "1", OrderStatus = "unterwegs", OrderReference = "R-1" }.ActiveOrderText);
        Assert.Equal("Angenommen", new Truck { OrderId = "1", OrderStatus = "angenommen" }.ActiveOrderText);
    }

    [Fact]
    public void OrderTargetTimeAndOpen()
    {
        // TargetText joins customer and address. Without an address it uses a map point, or the
        // picture hint when HasImage is set.
        Assert.Equal("Kunde – Str. 1, 47119 Duisburg", new Order { Customer = "Kunde", Street = "Str. 1", Zip = "47119", City = "Duisburg" }.TargetText);
        Assert.StartsWith("Ref. R1 – Kartenpunkt 51", new Order { Reference = "R1", Lat = 51.4, Lon = 6.8 }.TargetText);
        Assert.Equal("Zustellung – Adresse aus dem Lieferschein-Foto", new Order { HasImage = true }.TargetText);

        Assert.Equal(new[] { "–", "08:00–12:00", "12:00" },
            new[] { ("", ""), ("08:00", "12:00"), ("", "12:00") }.Select(t => new Order { TimeFrom = t.Item1, TimeTo = t.Item2 }.TimeText));
        // Only erledigt, storniert and abgelehnt close an order; problem and angekommen still
        // count as open.
        Assert.Equal(new[] { false, false, false, true, true },
            new[] { "erledigt", "storniert", "abgelehnt", "problem", "angekommen" }.Select(s => new Order { Status = s }.IsOpen));
    }

    [Fact]
    public void LinkTrackingText()
    {
        // Only active links describe tracking. For pending links the text is – even when Current
        // is true.
        Assert.Equal("fährt gerade für euch", new LinkInfo { Status = "active", Current = true }.TrackingText);
        Assert.Equal("fährt gerade nicht für euch", new LinkInfo { Status = "active" }.TrackingText);
        Assert.Equal("–", new LinkInfo { Status = "pending", Current = true }.TrackingText);
    }
}

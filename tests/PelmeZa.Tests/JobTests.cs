/*
 * Each test signs in through the base class helper and sends the same API actions and payloads a
 * window would send. It then checks the result through ApiClient, DataStore or LicenseService.
 * Where a test needs a change on the server side, such as a new position, a status change or a
 * confirmed link, it calls a Server helper between two loads so the second load sees the change.
 * LicenseService and SecureStore keep static state across tests, so the license tests first reset
 * that state or overwrite the stored entry.
 */
using System.Text.Json;
using PelmeZa.Core;
using Xunit;

namespace PelmeZa.Tests;

/// <summary>Je Aufgabe des Programms (shared/JOBS.md) ein Durchlauf durch den Code unter dem Fenster,
/// mit denselben Aktionen und Daten, die das Fenster schickt.</summary>
public sealed class JobTests : ServerTest
{
    /// <summary>
    /// These image bytes are the upload payload for the order picture, the logo and the header
    /// photo. Downloads are compared against this array byte for byte, so any re-encoding on the
    /// way fails those assertions.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    [Fact] // 1: Start – ohne gespeicherte Lizenz öffnet App das Lizenzfenster ohne Meldung
    public async Task StartWithoutLicenseAsksForKey()
    {
        // Forget clears the shared static license first, so the refresh has no stored key and must
        // report the code none.
        LicenseService.Forget();
        var r = await LicenseService.RefreshAsync();
        Assert.False(r.Ok);
        Assert.Equal("none", r.Code);
    }

    [Fact] // 2: Lizenz freischalten – der Lizenzserver lehnt ab, nichts wird gespeichert
    public async Task ActivatingAKeyIsRefusedAndStoresNothing()
    {
        LicenseService.Forget();
        // The license server refuses this key. A refusal must leave both the in-memory Current and
        // the stored entry empty, checked separately below.
        var r = await LicenseService.ActivateAsync("ABCD-EFGH-IJKL-MNOP");
        Assert.False(r.Ok);
        Assert.Equal("unknown_key", r.Code);
        Assert.Equal("Dieser Lizenzschlüssel ist unbekannt.", r.Error);
        Assert.Null(LicenseService.Current);
        Assert.Null(LicenseService.Load());
    }

    [Fact] // 3: Lizenzdaten – gespeicherter Stand, Aktualisieren und Entfernen beim Lizenzserver
    public async Task StoredLicenseIsShownAndForgottenWhenTheServerNoLongerKnowsIt()
    {
        // The JSON is written directly under the entry name that LicenseService reads, which skips
        // activation. Load must then deserialize it and show the company.
        SecureStore.Save("lizenz", JsonSerializer.Serialize(new LicenseState { Key = "K-1", Company = "Galler", Seats = 3, Used = 1 }));
        Assert.Equal("Galler", LicenseService.Load()?.Company);

        var remove = await LicenseService.DeactivateAsync();
        Assert.False(remove.Ok);                                 // abgelehnt: die Lizenz bleibt
        Assert.Equal("K-1", LicenseService.Current?.Key);

        // The server no longer knows K-1, so refresh drops it from memory and from SecureStore. A
        // later DeactivateAsync finds no key and must succeed.
        var refresh = await LicenseService.RefreshAsync();
        Assert.False(refresh.Ok);
        Assert.Null(LicenseService.Current);                     // LoginWindow schließt sich dann
        Assert.Null(SecureStore.Load("lizenz"));
        Assert.True((await LicenseService.DeactivateAsync()).Ok); // nichts mehr zu entfernen
    }

    [Fact] // 4: Anmelden, Sitzung abgelaufen, neu anmelden, abmelden
    public async Task LoginSessionExpiryAndLogout()
    {
        // Logging in with the owner's email address must mark the session as owner and carry the
        // company name.
        var api = await LoginAsync("anna@spedition-galler.example");
        Assert.True(api.IsOwner);
        Assert.Equal("Spedition Galler GmbH", api.Company);
        // This counts SessionExpired raises. After logout, the next request gets 401 and must
        // raise the event exactly once.
        int expired = 0;
        api.SessionExpired += () => expired++;

        await api.LogoutAsync();
        var e = await Assert.ThrowsAsync<ApiException>(() => api.GetAsync<AdminInfo>("admin_info"));
        Assert.Equal(401, e.Status);
        Assert.Equal(1, expired);

        // A new login on the same ApiClient replaces the expired session. IsOwner and admin_info
        // must then follow the new, non-owner user.
        await api.LoginAsync("Tom Weber", "Tom-Dispo-2026", "desktop-token");
        Assert.False(api.IsOwner);
        Assert.Equal("Tom Weber", (await api.GetAsync<AdminInfo>("admin_info")).User.Name);
    }

    [Fact] // 5: Hauptfenster – Firma, Logo, Kopfbild, Daten, neuer Fahrer und Statuswechsel beim Abfragen
    public async Task MainWindowLoadsAndPollingSeesNewDriverAndStateChange()
    {
        // DataStore wraps the logged-in client. OrderStatusChanged passes the changed order and
        // its previous status.
        var store = new DataStore(await LoginAsync());
        var changes = new List<(string Id, string Status, string Old)>();
        store.OrderStatusChanged += (o, old) => changes.Add((o.Id, o.Status, old));

        await store.LoadInfoAsync();
        Assert.Equal("Spedition Galler GmbH", store.Info.Company);
        Assert.Null(await store.Api.GetLogoAsync());             // Logo 0: keins
        Assert.NotNull(await store.Api.GetPhotoAsync());          // Standardfoto
        // The three loads run concurrently, so each must fill only its own list. known records the
        // plates before the server changes.
        await Task.WhenAll(store.LoadTrucksAsync(), store.LoadOpenOrdersAsync(), store.LoadPlacesAsync());
        var known = store.Trucks.Select(t => t.Plate).ToHashSet();
        Assert.Single(store.Places);

        // A position arrives for a plate without a truck, and order 1002 moves from neu to
        // angenommen. After reloading, exactly that plate is new and exactly one change is
        // reported.
        Server.AddPosition("BO-NEU 7", 51.48, 7.21, 0, Fmt.Now, "Neu Fahrer");
        Server.SetOrderStatus("1002", "angenommen");
        await store.LoadTrucksAsync();
        await store.LoadOpenOrdersAsync();

        Assert.Equal(new[] { "BO-NEU 7" }, store.Trucks.Select(t => t.Plate).Where(p => !known.Contains(p)));
        Assert.Equal(("1002", "angenommen", "neu"), Assert.Single(changes));
    }

    [Fact] // 7: Übersicht – Kacheln aus denselben Daten wie die Listen
    public async Task OverviewTilesMatchTheLists()
    {
        var store = new DataStore(await LoginAsync());
        await store.LoadTrucksAsync();
        await store.LoadOpenOrdersAsync();
        // Summary is derived from Trucks and OpenOrders. Each tile is recomputed here with the
        // same rule, for example Driving counts online trucks with Speed above 3.
        var s = store.Summary;
        Assert.Equal(store.Trucks.Count, s.Fleet);
        Assert.Equal(store.Trucks.Count(t => t.Online), s.Online);
        Assert.Equal(store.Trucks.Count(t => t.Online && t.Speed > 3), s.Driving);
        Assert.Equal(store.Trucks.Count(t => t.PhoneOnline), s.PhonesOnline);
        Assert.Equal(store.OpenOrders.Count, s.OpenOrders);
        Assert.Equal(store.Trucks.Sum(t => t.KmToday), s.KmTodayTotal, 3);
        // The seed data must hold both online and offline trucks, otherwise the online counts
        // would match trivially.
        Assert.Contains(store.Trucks, t => t.Online);
        Assert.Contains(store.Trucks, t => !t.Online);
    }

    [Fact] // 8: Live-Karte – Fahrzeug live, sein Verlauf der letzten Stunden
    public async Task LiveMapShowsTruckAndItsRecentTrack()
    {
        long now = Fmt.Now;
        // Four points lie one minute apart, each 0.01° further east. The last one is at now (now −
        // 180 + 3 × 60), so the truck is online, live and heading east.
        for (int i = 0; i < 4; i++) Server.AddPosition("MH-LIVE 1", 51.40, 6.80 + i * 0.01, 60, now - 180 + i * 60);
        var api = await LoginAsync();
        var truck = (await api.GetAsync<TrucksResult>("trucks")).Trucks.Single(t => t.Plate == "MH-LIVE 1");
        Assert.True(truck.HasPosition && truck.Online);
        Assert.Equal("live", truck.State);
        Assert.Equal(90, truck.Heading);                          // nach Osten

        // hours=8 limits the track to recent points. The three one-minute gaps give DriveMin 3.
        var track = await api.GetAsync<TrackResult>("track", "&plate=" + Uri.EscapeDataString("MH-LIVE 1") + "&hours=8");
        Assert.Equal(4, track.Points.Count);
        Assert.InRange(track.Km, 2.0, 2.2);                       // 3 × 0,01° Länge auf 51,4° ≈ 2,1 km
        Assert.Equal(3, track.DriveMin);
    }

    [Fact] // 13: Fahrten – km und Fahrzeit eines bestimmten Tages
    public async Task TripsOfOneDay()
    {
        // day is the local date three days ago. noon subtracts the distance between local now and
        // that day's 12:00 from Now. Example: at 15:00 local time, noon is Now − 75 h, so both
        // points fall inside that local day in any time zone.
        var day = Fmt.Local(Fmt.Now).Date.AddDays(-3);
        long noon = Fmt.Now - (long)(Fmt.Local(Fmt.Now) - day.AddHours(12)).TotalSeconds;
        Server.AddPosition("DU-GR 101", 51.0, 7.0, 80, noon);
        Server.AddPosition("DU-GR 101", 51.1, 7.0, 80, noon + 600);
        var api = await LoginAsync();

        var trip = await api.GetAsync<TrackResult>("track", "&plate=DU-GR%20101&day=" + day.ToString("yyyy-MM-dd"));
        Assert.Equal(2, trip.Points.Count);
        Assert.InRange(trip.Km, 11.0, 11.2);                      // 0,1° Breite ≈ 11,1 km
        Assert.Equal(10, trip.DriveMin);
        // The day before has no positions for this plate, so the track is empty rather than an
        // error.
        Assert.Empty((await api.GetAsync<TrackResult>("track", "&plate=DU-GR%20101&day=" + day.AddDays(-1).ToString("yyyy-MM-dd"))).Points);
    }

    [Fact] // 10 + 14: Auftrag mit Lieferschein-Foto senden und bearbeiten; das Bild unter Lieferscheine
    public async Task SendAndEditOrderWithPicture()
    {
        var store = new DataStore(await LoginAsync());
        // The body carries every field of the order form, most of them empty. lat and lon are
        // null, and the picture is sent as a data URL.
        var body = new Dictionary<string, object?>
        {
            ["plate"] = "E-LK 303", ["type"] = "abholung", ["reference"] = "", ["customer"] = "", ["street"] = "", ["zip"] = "",
            ["city"] = "", ["country"] = "DE", ["time_from"] = "08:00", ["time_to"] = "", ["goods"] = "", ["contact"] = "",
            ["note"] = "", ["recipient_email"] = "", ["lat"] = null, ["lon"] = null,
            ["image"] = "data:image/png;base64," + Convert.ToBase64String(Png),
        };
        var created = await store.Api.PostAsync<LinkResult>("create_order", body);
        Assert.True(created.Ok);
        Assert.NotEqual("", created.TrackUrl);
        // This registers the new order's status with the store, as done with an order the store
        // has not loaded yet.
        store.Remember(created.Id, "neu");

        // The update reuses the same body with an id, a changed city and no image key. The picture
        // stored at creation must survive, since GetImageAsync still returns it afterwards.
        body["id"] = created.Id;
        body["city"] = "Bottrop";
        body.Remove("image");
        await store.Api.PostAsync("update_order", body);

        var docs = await store.Api.GetAsync<OrdersResult>("list_orders", "&images=1&plate=" + Uri.EscapeDataString("E-LK 303"));
        var o = Assert.Single(docs.Orders);
        Assert.Equal((created.Id, "Bottrop", "08:00", "Abholung"), (o.Id, o.City, o.TimeText, o.TypeLabel));
        Assert.Equal(Png, await store.Api.GetImageAsync(o.Id));
        // An order without a picture gives null instead of throwing.
        Assert.Null(await store.Api.GetImageAsync("1001"));       // ohne Bild
    }

    [Fact] // 9: Aufträge – Filter, Verlauf, Kunden-Link, erneut senden, stornieren
    public async Task OrdersFiltersHistoryLinkResendAndCancel()
    {
        var store = new DataStore(await LoginAsync());
        var api = store.Api;
        // The id order of each filtered list is asserted. Open orders come back as 1002, 1004,
        // 1001.
        Assert.Equal(new[] { "1002", "1004", "1001" }, (await api.GetAsync<OrdersResult>("list_orders", "&open=1")).Orders.Select(o => o.Id));
        Assert.Equal(new[] { "1002", "1005" }, (await api.GetAsync<OrdersResult>("list_orders", "&plate=DU-GR%20202")).Orders.Select(o => o.Id));
        Assert.Equal("1003", Assert.Single((await api.GetAsync<OrdersResult>("list_orders", "&status=erledigt")).Orders).Id);

        // The third argument is a note. The history line ends with the status label, that note and
        // the driver's name in parentheses.
        Server.SetOrderStatus("1001", "angekommen", "Tor 3");
        var history = (await api.GetAsync<EventsResult>("order_events", "&id=1001")).Events;
        Assert.Equal(new[] { "neu", "unterwegs", "angekommen" }, history.Select(e => e.Status));
        Assert.EndsWith("Angekommen – Tor 3 (Jonas Becker)", history[^1].Text);

        var o = (await api.GetAsync<OrdersResult>("list_orders", "&open=1")).Orders.Single(x => x.Id == "1004");
        Assert.True(o.TrackValid);
        // Mail goes to Server.Outbox, and the text must contain the order's tracking URL.
        var mail = await api.PostAsync<LinkResult>("send_track_link", new { id = o.Id, email = "kunde@example.org" });
        Assert.True(mail.MailSent);
        Assert.Contains(Server.Outbox, m => m.To == "kunde@example.org" && m.Text.Contains(o.TrackUrl));
        // Renewing gives a new URL that stays valid for more than 71 hours from now.
        var renewed = await api.PostAsync<LinkResult>("renew_track_link", new { id = o.Id });
        Assert.NotEqual(o.TrackUrl, renewed.TrackUrl);
        Assert.True(renewed.TrackUntil > Fmt.Now + 71 * 3600);

        // Resending keeps 1004 on neu. Cancelling 1002 makes its link invalid with reason
        // cancelled. 1001, set to angekommen earlier, reports reason arrived.
        await api.PostAsync("resend_order", new { id = o.Id });
        await api.PostAsync("cancel_order", new { id = "1002" });
        var all = (await api.GetAsync<OrdersResult>("list_orders")).Orders;
        Assert.Equal("neu", all.Single(x => x.Id == "1004").Status);
        var cancelled = all.Single(x => x.Id == "1002");
        Assert.Equal(("storniert", false, "cancelled"), (cancelled.Status, cancelled.TrackValid, cancelled.TrackReason));
        Assert.Equal("arrived", all.Single(x => x.Id == "1001").TrackReason);
    }

    [Fact] // 11: Fahrer & Fahrzeuge – Kennzeichen, Fremdfahrer, erlaubte Kennzeichen
    public async Task DriversPlatesExternalDriversAndAllowedPlates()
    {
        var store = new DataStore(await LoginAsync());
        var api = store.Api;
        // add_truck and delete_truck work on the plate alone. Each change is checked after a fresh
        // LoadTrucksAsync.
        await api.PostAsync("add_truck", new { plate = "OB-AB 12", driver = "Lena" });
        await store.LoadTrucksAsync();
        Assert.Equal("Lena", store.Trucks.Single(t => t.Plate == "OB-AB 12").Driver);
        await api.PostAsync("delete_truck", new { plate = "OB-AB 12" });
        await store.LoadTrucksAsync();
        Assert.DoesNotContain(store.Trucks, t => t.Plate == "OB-AB 12");

        // Only the navi id is sent. The reply carries the plate from the driver's app, and the
        // link stays pending, shown as –, until it is confirmed.
        var req = await api.PostAsync<JsonElement>("link_add", new { navi_id = "sn-3hf8-91zd", plate = "", driver = "", note = "Sub" });
        Assert.Equal("GE-AB 55", req.GetProperty("plate").GetString());   // Kennzeichen aus seiner App
        var link = (await api.GetAsync<LinksResult>("links")).Links.Single(l => l.Plate == "GE-AB 55");
        Assert.Equal(("pending", "–"), (link.Status, link.TrackingText));
        Server.ConfirmLink("SN-3HF8-91ZD");
        await store.LoadTrucksAsync();
        // Once confirmed, the driver appears among Trucks marked External. Removing the link drops
        // it from both lists.
        Assert.True(store.Trucks.Single(t => t.Plate == "GE-AB 55").External);
        await api.PostAsync("link_remove", new { id = link.Id });
        await store.LoadTrucksAsync();
        Assert.DoesNotContain(store.Trucks, t => t.Plate == "GE-AB 55");
        Assert.DoesNotContain((await api.GetAsync<LinksResult>("links")).Links, l => l.Id == link.Id);

        // The plate text mixes CRLF, LF and blank lines, and Info must return only the two
        // non-empty plates. AddPosition then refuses a plate outside the list.
        await api.PostAsync("company_settings", new { allowed_plates = "DU-GR 101\r\nWES-Z 9\n\n" });
        await store.LoadInfoAsync();
        Assert.Equal(new[] { "DU-GR 101", "WES-Z 9" }, store.Info.AllowedPlates);
        Assert.False(Server.AddPosition("XX-NO 1", 51, 7, 0, Fmt.Now));   // nicht erlaubt
    }

    [Fact] // 12: Ein Fahrer – Details, Strecke heute, Aufträge, umbenennen, entfernen
    public async Task OneDriverDetailsRenameAndRemove()
    {
        var api = await LoginAsync();
        // driver_stats lists only this plate's orders. Index 3 of each TodayPoints entry is
        // compared with DayStart, so no point may come from before today.
        var d = await api.GetAsync<DriverStats>("driver_stats", "&plate=DU-GR%20101");
        Assert.Equal("Jonas Becker", d.Truck?.Driver);
        Assert.Equal(new[] { "1001", "1003" }, d.Orders.Select(o => o.Id));
        Assert.Equal(d.Stats.KmToday, d.Truck!.KmToday);
        Assert.All(d.TodayPoints, p => Assert.True(p[3] >= d.Stats.DayStart));

        // add_truck on an existing plate renames its driver. After delete_truck the stats request
        // still succeeds but Truck is null.
        await api.PostAsync("add_truck", new { plate = "DU-GR 101", driver = "Jonas B." });
        Assert.Equal("Jonas B.", (await api.GetAsync<DriverStats>("driver_stats", "&plate=DU-GR%20101")).Truck?.Driver);
        await api.PostAsync("delete_truck", new { plate = "DU-GR 101" });
        Assert.Null((await api.GetAsync<DriverStats>("driver_stats", "&plate=DU-GR%20101")).Truck);
    }

    [Fact] // 15: Orte – speichern, Liste, löschen
    public async Task PlacesSaveAndDelete()
    {
        var store = new DataStore(await LoginAsync());
        // kind GATE must show as the gate icon and label in Sub. Title appends werk in
        // parentheses, and CreatedBy is the logged-in owner.
        await store.Api.PostAsync("add_place", new { name = "Tor 5", kind = "GATE", werk = "Werk Süd", note = "", lat = 51.41, lon = 6.77 });
        await store.LoadPlacesAsync();
        var p = store.Places.Single(x => x.Name == "Tor 5");
        Assert.Equal(("Tor 5 (Werk Süd)", "Anna Galler"), (p.Title, p.CreatedBy));
        Assert.StartsWith("🚧 Tor / Pforte · Anna Galler", p.Sub);

        await store.Api.PostAsync("delete_place", new { id = p.Id });
        await store.LoadPlacesAsync();
        Assert.DoesNotContain(store.Places, x => x.Id == p.Id);
    }

    [Fact] // 16: Einstellungen – Firma, Fahrer-Code
    public async Task SettingsCompanyAndDriverCode()
    {
        var store = new DataStore(await LoginAsync());
        await store.LoadInfoAsync();
        // The old AppToken is kept so that renew_token can be shown to change it, and ConnectLink
        // must embed the new one.
        var oldCode = store.Info.AppToken;
        // After LoadInfoAsync, the client's Company must follow the renamed company as well.
        await store.Api.PostAsync("company_settings", new { company = "Galler Logistik", trackDays = 30, shareMap = false, licenseKey = "APP-KEY-1" });
        await store.Api.PostAsync("renew_token", new { });
        await store.LoadInfoAsync();
        var i = store.Info;
        Assert.Equal(("Galler Logistik", 30, false, "APP-KEY-1"), (i.Company, i.TrackDays, i.ShareMap, i.LicenseKeySetting));
        Assert.Equal("Galler Logistik", store.Api.Company);
        Assert.NotEqual(oldCode, i.AppToken);
        Assert.Contains(i.AppToken, i.ConnectLink);
    }

    [Fact] // 16: Einstellungen – Kollegen anlegen, Passwort setzen, einladen, entfernen; eigenes Passwort
    public async Task SettingsColleaguesAndOwnPassword()
    {
        var api = await LoginAsync();
        // A user created with a password is active at once, and the second login proves it.
        // set_user_password must replace that password.
        var added = await api.PostAsync<AddUserResult>("add_user", new { name = "Kai", email = "", password = "Kai-Passwort-1" });
        Assert.True(added.Active);
        await LoginAsync("Kai", "Kai-Passwort-1");
        await api.PostAsync("set_user_password", new { userId = added.Id, password = "Kai-Passwort-2" });
        await LoginAsync("Kai", "Kai-Passwort-2");

        // A user created without a password but with an email address is invited instead. Each
        // invite or resend sends a mail and a new link, giving two mails for Eva.
        var invited = await api.PostAsync<AddUserResult>("add_user", new { name = "Eva", email = "eva@example.org", password = "" });
        Assert.False(invited.Active);
        Assert.True(invited.MailSent);
        var again = await api.PostAsync<LinkResult>("resend_invite", new { userId = invited.Id });
        Assert.NotEqual(invited.Link, again.Link);
        Assert.Equal(2, Server.Outbox.Count(m => m.To == "eva@example.org"));
        var users = await api.GetAsync<UsersResult>("users");
        Assert.True(users.CanManage);
        Assert.Equal("eingeladen", users.Users.Single(u => u.Name == "Eva").StatusLabel);
        Assert.Equal("Anna Galler (du)", users.Users.Single(u => u.Me).NameText);

        // A removed user's login must fail with 401.
        await api.PostAsync("remove_user", new { userId = added.Id });
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => LoginAsync("Kai", "Kai-Passwort-2"))).Status);

        // change_password checks the current password before the owner can log in with the new
        // one.
        await api.PostAsync("change_password", new { currentPassword = OwnerPassword, newPassword = "Neues-Passwort-9" });
        await LoginAsync(Owner, "Neues-Passwort-9");
    }

    [Fact] // 16: Einstellungen – Logo und Kopfbild
    public async Task SettingsLogoAndHeaderPhoto()
    {
        var store = new DataStore(await LoginAsync());
        // Both uploads take plain base64 without a data URL prefix. Logo and Photo become positive
        // and PhotoSrc is eigen.
        await store.Api.PostAsync("logo_upload", new { imageBase64 = Convert.ToBase64String(Png) });
        await store.Api.PostAsync("photo_set", new { imageBase64 = Convert.ToBase64String(Png) });
        await store.LoadInfoAsync();
        Assert.True(store.Info.Logo > 0);
        Assert.Equal(("eigen", true), (store.Info.PhotoSrc, store.Info.Photo > 0));
        Assert.Equal(Png, await store.Api.GetLogoAsync());
        Assert.Equal(Png, await store.Api.GetPhotoAsync());

        await store.Api.PostAsync("logo_delete", new { });
        // photos=1 switches the header photo off: PhotoSrc aus, Photo 0, and both downloads give
        // null.
        await store.Api.PostAsync("photo_set", new { photos = 1 });
        await store.LoadInfoAsync();
        Assert.Equal((0L, "aus", 0L), (store.Info.Logo, store.Info.PhotoSrc, store.Info.Photo));
        Assert.Null(await store.Api.GetLogoAsync());
        Assert.Null(await store.Api.GetPhotoAsync());

        // photo=1 brings back the default photo. PhotoSrc is empty, yet a photo still downloads.
        await store.Api.PostAsync("photo_set", new { photo = 1 });
        await store.LoadInfoAsync();
        Assert.Equal("", store.Info.PhotoSrc);
        Assert.NotNull(await store.Api.GetPhotoAsync());
    }
}

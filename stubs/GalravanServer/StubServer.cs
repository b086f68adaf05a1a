// Stand-in für den Galravan-Webdienst und seinen Lizenzserver: bedient auf 127.0.0.1 genau die
// Aktionen, die PelmeZa aufruft (shared/API.md), mit den Datenklassen des Programms, im Speicher.
// Der Lizenzserver lehnt jeden Schlüssel ab. Die Handy-App der Fahrer gibt es hier nicht: Positionen,
// Auftragsstatus und bestätigte Fremdfahrer kommen über AddPosition, SetOrderStatus und ConfirmLink.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelmeZa.Core;

namespace GalravanServer;

public sealed class StubServer : IAsyncDisposable
{
    private const int Live = 300;                       // 5 Minuten: live bzw. Handy verbunden
    private static readonly TimeZoneInfo Berlin = FindBerlin();

    private readonly WebApplication app;
    private readonly object gate = new();
    private readonly AdminInfo company;
    private readonly List<Account> users;
    private readonly List<Truck> trucks;
    private readonly List<Truck> navis;
    private readonly Dictionary<string, List<double[]>> points = new();
    private readonly List<Place> places;
    private readonly List<Job> orders;
    private readonly List<LinkInfo> links;
    private readonly Dictionary<string, (long User, string Csrf)> sessions = new();
    private readonly byte[] standardPhoto;
    private byte[]? logo, photo;
    private long nextId = 2000;

    /// <summary>Basisadresse, z. B. http://127.0.0.1:5080/ (für PELMEZA_SITE).</summary>
    public string Site { get; private set; } = "";
    /// <summary>Verschickte Mails: Empfänger, Betreff, Text.</summary>
    public List<(string To, string Subject, string Text)> Outbox { get; } = new();

    private sealed class Account : UserInfo
    {
        public string Password { get; set; } = "";
    }

    private sealed class SeedTruck : Truck { public List<double[]> Route { get; set; } = new(); }

    private sealed class Job : Order
    {
        public List<OrderEvent> Events { get; } = new();
        [System.Text.Json.Serialization.JsonIgnore] public byte[]? Image { get; set; }
    }

    private sealed class Seed
    {
        public AdminInfo Company { get; set; } = new();
        public List<Account> Users { get; set; } = new();
        public List<SeedTruck> Trucks { get; set; } = new();
        public List<Truck> Navis { get; set; } = new();
        public List<LinkInfo> Links { get; set; } = new();
        public List<Place> Places { get; set; } = new();
        public List<Job> Orders { get; set; } = new();
    }

    private sealed class Fail(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private StubServer(WebApplication app)
    {
        this.app = app;
        var dir = AppContext.BaseDirectory;
        standardPhoto = File.ReadAllBytes(Path.Combine(dir, "standard-photo.png"));
        var seed = Json.Parse<Seed>(File.ReadAllText(Path.Combine(dir, "seed.json")))!;
        long now = Fmt.Now;
        long At(long t) => t < 0 ? now + t : t;
        company = seed.Company;
        users = seed.Users;
        foreach (var u in users) { u.Created = At(u.Created); u.LastLogin = At(u.LastLogin); }
        trucks = seed.Trucks.Select(t =>
        {
            t.ConnectedAt = t.ConnectedAt is { } c ? At(c) : null;
            t.LastContact = t.LastContact is { } l ? At(l) : null;
            points[t.Plate] = t.Route.Select(p => new[] { p[0], p[1], p[2], At((long)p[3]) }).ToList();
            return (Truck)t;
        }).ToList();
        navis = seed.Navis;
        links = seed.Links;
        foreach (var l in links) { l.Created = At(l.Created); l.Answered = At(l.Answered); l.NaviSeen = At(l.NaviSeen); }
        places = seed.Places;
        foreach (var p in places) p.CreatedAt = At(p.CreatedAt);
        orders = seed.Orders;
        foreach (var o in orders)
        {
            o.CreatedAt = At(o.CreatedAt);
            o.UpdatedAt = At(o.UpdatedAt);
            if (o.HasImage) o.Image = standardPhoto;
            o.Events.Add(new OrderEvent { Status = "neu", CreatedAt = o.CreatedAt });
            if (o.Status != "neu") o.Events.Add(new OrderEvent { Status = o.Status, CreatedAt = o.UpdatedAt });
            o.TrackUntil = o.CreatedAt + 72 * 3600;
        }
    }

    /// <summary>Startet den Server auf 127.0.0.1 (Port 0 = ein freier Port).</summary>
    public static async Task<StubServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new StubServer(builder.Build());
        server.app.Map("/dispo/api.php", ctx => server.HandleAsync(ctx, false));
        server.app.Map("/desktop.php", ctx => server.HandleAsync(ctx, true));
        await server.app.StartAsync();
        server.Site = server.app.Urls.First().TrimEnd('/') + "/";
        server.company.ApiUrl = server.Site + "dispo/api.php";
        foreach (var o in server.orders) o.TrackUrl = server.NewTrackUrl();
        server.SetToken(server.company.AppToken);
        return server;
    }

    public Task WaitAsync() => app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    // ---- Die Handy-App der Fahrer (hier nur von Hand bzw. in den Tests) ----------------

    /// <summary>Position der App; ein neues Kennzeichen meldet sich damit an. False = Kennzeichen nicht erlaubt.</summary>
    public bool AddPosition(string plate, double lat, double lon, int speed, long time, string driver = "")
    {
        lock (gate)
        {
            if (company.AllowedPlates.Count > 0 && !company.AllowedPlates.Contains(plate, StringComparer.OrdinalIgnoreCase))
                return false;
            var t = FindTruck(plate) ?? AddTruck(new Truck { Plate = plate, Driver = driver, ConnectedAt = time, Tracking = "live" });
            t.LastContact = Math.Max(t.LastContact ?? 0, time);
            var list = points[t.Plate];
            list.Add(new double[] { lon, lat, speed, time });
            list.Sort((a, b) => a[3].CompareTo(b[3]));
            return true;
        }
    }

    /// <summary>Der Fahrer ändert den Status eines Auftrags in seiner App.</summary>
    public void SetOrderStatus(string id, string status, string? note = null)
    {
        lock (gate)
        {
            var o = FindOrder(id);
            ChangeState(o, status, note, FindTruck(o.Plate)?.Driver);
            if (status == "unterwegs" && o.RecipientEmail != "" && o.TrackMailed == 0)
            {
                Mail(o.RecipientEmail, "Ihre Lieferung ist unterwegs", "Hier sehen Sie live, wann der LKW ankommt: " + o.TrackUrl);
                o.TrackMailed = Fmt.Now;
            }
        }
    }

    /// <summary>Der Fremdfahrer bestätigt die Anfrage in seiner App.</summary>
    public void ConfirmLink(string naviId)
    {
        lock (gate)
        {
            var l = links.First(x => x.NaviId == naviId && x.Status == "pending");
            l.Status = "active";
            l.Current = true;
            l.Answered = Fmt.Now;
            if (FindTruck(l.Plate) == null)
                AddTruck(new Truck { Plate = l.Plate, Driver = l.Driver, External = true, NaviId = naviId, Tracking = "live" });
        }
    }

    // ---- HTTP -------------------------------------------------------------------------

    private async Task HandleAsync(HttpContext ctx, bool license)
    {
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        object result;
        int status = 200;
        try
        {
            JsonElement body;
            try { body = text.Trim() == "" ? default : JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException) { throw new Fail(400, "Ungültige Anfrage."); }
            if (license)
                // Der Lizenzserver kennt keinen Schlüssel und signiert nichts.
                throw new Fail(403, "Dieser Lizenzschlüssel ist unbekannt.");
            lock (gate) result = Dispatch(ctx, ctx.Request.Query["action"].ToString(), body);
        }
        catch (Fail f)
        {
            status = f.Status;
            result = license ? new { ok = false, code = "unknown_key", error = f.Message } : new { error = f.Message };
        }
        ctx.Response.StatusCode = status;
        if (result is byte[] bytes)
        {
            ctx.Response.ContentType = bytes.Length > 1 && bytes[0] == 0x89 ? "image/png" : "image/jpeg";
            await ctx.Response.Body.WriteAsync(bytes);
        }
        else
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(Json.Write(result));
        }
    }

    private object Dispatch(HttpContext ctx, string action, JsonElement b)
    {
        var q = ctx.Request.Query;
        if (action == "login") return Login(ctx, b);
        if (!sessions.TryGetValue(ctx.Request.Cookies["sid"] ?? "", out var session))
            throw new Fail(401, "Nicht angemeldet – bitte neu anmelden.");
        if (ctx.Request.Method == "POST" && ctx.Request.Headers["X-CSRF-Token"].ToString() != session.Csrf)
            throw new Fail(403, "Sicherheitsprüfung fehlgeschlagen – bitte neu anmelden.");
        var me = users.First(u => u.Id == session.User);
        long now = Fmt.Now;
        switch (action)
        {
            case "logout":
                sessions.Remove(ctx.Request.Cookies["sid"]!);
                return new { };
            case "admin_info":
            {
                var info = Clone<AdminInfo>(company);
                info.User = Public(me, true);
                return info;
            }
            case "trucks":
            {
                var list = trucks.Select(TruckView).ToList();
                return new TrucksResult
                {
                    Trucks = list, Now = now,
                    Summary = new TruckSummary
                    {
                        Fleet = list.Count, Online = list.Count(t => t.Online),
                        Driving = list.Count(t => t.Online && t.Speed > 3),
                        PhonesOnline = list.Count(t => t.PhoneOnline), OpenOrders = orders.Count(o => o.IsOpen),
                        KmTodayTotal = list.Sum(t => t.KmToday), DayStart = DayStart(Fmt.Local(now)),
                    },
                };
            }
            case "list_orders":
            {
                IEnumerable<Job> list = orders;
                if (q["open"] == "1") list = list.Where(o => o.IsOpen);
                if (q["status"].ToString() is { Length: > 0 } st) list = list.Where(o => o.Status == st);
                if (q["plate"].ToString() is { Length: > 0 } pl) list = list.Where(o => Same(o.Plate, pl));
                if (q["images"] == "1") list = list.Where(o => o.HasImage);
                return new OrdersResult { Orders = list.OrderByDescending(o => o.CreatedAt).ThenByDescending(o => o.Id).Select(OrderView).ToList() };
            }
            case "order_events":
                return new EventsResult { Events = FindOrder(q["id"]!).Events };
            case "order_image":
                return FindOrder(q["id"]!).Image ?? throw new Fail(404, "Kein Bild zu diesem Auftrag.");
            case "company_logo":
                return logo ?? throw new Fail(404, "Kein Logo.");
            case "company_photo":
                return company.PhotoSrc == "aus" ? throw new Fail(404, "Kein Kopfbild.")
                    : company.PhotoSrc == "eigen" ? photo! : standardPhoto;
            case "places":
                return new PlacesResult { Places = places };
            case "driver_stats":
            {
                var plate = q["plate"].ToString();
                var t = FindTruck(plate);
                var today = Points(plate, DayStart(Fmt.Local(now)), now + 1);
                return new DriverStats
                {
                    Truck = t == null ? null : TruckView(t), Plate = plate, TodayPoints = today,
                    Stats = new DayStats { KmToday = Km(today), DriveMinToday = DriveMin(today), DayStart = DayStart(Fmt.Local(now)) },
                    Orders = orders.Where(o => Same(o.Plate, plate)).OrderByDescending(o => o.CreatedAt).Select(OrderView).ToList(),
                };
            }
            case "links":
                return new LinksResult { Links = links.Select(LinkView).ToList() };
            case "users":
                return new UsersResult { CanManage = me.IsOwner, Users = users.Select(u => Public(u, u == me)).ToList() };
            case "track":
                return Track(q["plate"].ToString(), q["hours"].ToString(), q["day"].ToString());
        }
        if (ctx.Request.Method != "POST") throw new Fail(400, "Unbekannte Aktion: " + action);
        switch (action)
        {
            case "create_order":
            {
                var o = Json.Parse<Job>(b.GetRawText())!;
                var image = Image(S(b, "image"));
                CheckOrder(o);
                if (o.City == "" && o.Zip == "" && o.Lat == null && image == null)
                    throw new Fail(400, "Bitte Ort, PLZ, einen Kartenpunkt oder ein Lieferschein-Foto angeben.");
                o.Id = (++nextId).ToString();
                o.Status = "neu";
                o.CreatedAt = o.UpdatedAt = now;
                o.Image = image;
                o.HasImage = image != null;
                o.TrackUrl = NewTrackUrl();
                o.TrackUntil = now + 72 * 3600;
                o.Events.Add(new OrderEvent { Status = "neu", CreatedAt = now });
                orders.Add(o);
                return new LinkResult { Ok = true, Id = o.Id, TrackUrl = o.TrackUrl, TrackUntil = o.TrackUntil };
            }
            case "update_order":
            {
                var o = FindOrder(S(b, "id"));
                var n = Json.Parse<Order>(b.GetRawText())!;
                CheckOrder(n);
                (o.Plate, o.Type, o.Reference, o.Customer, o.Street, o.Zip, o.City, o.Country) =
                    (n.Plate, n.Type, n.Reference, n.Customer, n.Street, n.Zip, n.City, n.Country);
                (o.Lat, o.Lon, o.TimeFrom, o.TimeTo, o.Goods, o.Contact, o.Note, o.RecipientEmail) =
                    (n.Lat, n.Lon, n.TimeFrom, n.TimeTo, n.Goods, n.Contact, n.Note, n.RecipientEmail);
                if (Image(S(b, "image")) is { } image) { o.Image = image; o.HasImage = true; }
                o.UpdatedAt = now;
                return new { ok = true };
            }
            case "resend_order":
            {
                var o = FindOrder(S(b, "id"));
                if (o.Status == "storniert") throw new Fail(400, "Ein stornierter Auftrag kann nicht erneut gesendet werden.");
                ChangeState(o, "neu", "erneut an die App gesendet", null);
                return new { ok = true };
            }
            case "cancel_order":
            {
                var o = FindOrder(S(b, "id"));
                if (!o.IsOpen) throw new Fail(400, "Der Auftrag ist bereits abgeschlossen.");
                ChangeState(o, "storniert", null, null);
                return new { ok = true };
            }
            case "send_track_link":
            {
                var o = OrderView(FindOrder(S(b, "id")));
                var to = S(b, "email").Trim();
                if (!to.Contains('@')) throw new Fail(400, "Bitte eine gültige E-Mail-Adresse angeben.");
                if (!o.TrackValid) throw new Fail(400, "Der Kunden-Link ist nicht mehr gültig.");
                Mail(to, "Ihre Lieferung von " + company.Company, "Hier sehen Sie live, wann der LKW ankommt: " + o.TrackUrl);
                var job = FindOrder(o.Id);
                job.RecipientEmail = to;
                job.TrackMailed = now;
                return new LinkResult { Ok = true, MailSent = true };
            }
            case "renew_track_link":
            {
                var o = FindOrder(S(b, "id"));
                if (TrackReason(o) is "arrived" or "cancelled")
                    throw new Fail(400, "Der Auftrag ist abgeschlossen – ein neuer Link ist nicht möglich.");
                o.TrackUrl = NewTrackUrl();
                o.TrackUntil = now + 72 * 3600;
                return new LinkResult { Ok = true, TrackUrl = o.TrackUrl, TrackUntil = o.TrackUntil };
            }
            case "add_truck":
            {
                var plate = S(b, "plate").Trim();
                if (plate == "") throw new Fail(400, "Bitte ein Kennzeichen eingeben.");
                (FindTruck(plate) ?? AddTruck(new Truck { Plate = plate })).Driver = S(b, "driver").Trim();
                return new { ok = true };
            }
            case "delete_truck":
                trucks.Remove(FindTruck(S(b, "plate")) ?? throw new Fail(404, "Dieses Kennzeichen gibt es nicht."));
                return new { ok = true };
            case "add_place":
            {
                var p = Json.Parse<Place>(b.GetRawText())!;
                if (p.Name.Trim() == "") throw new Fail(400, "Bitte einen Namen eingeben.");
                if (S(b, "lat") == "" || S(b, "lon") == "") throw new Fail(400, "Bitte zuerst auf die Karte klicken, um den Punkt zu setzen.");
                p.Id = (++nextId).ToString();
                p.CreatedBy = me.Name;
                p.CreatedAt = now;
                places.Add(p);
                return new { ok = true, id = p.Id };
            }
            case "delete_place":
                places.Remove(places.FirstOrDefault(p => p.Id == S(b, "id")) ?? throw new Fail(404, "Diesen Ort gibt es nicht."));
                return new { ok = true };
            case "link_add":
            {
                var naviId = S(b, "navi_id").Trim().ToUpperInvariant();
                if (naviId == "") throw new Fail(400, "Bitte die Navi-ID des Fahrers eingeben (SN-XXXX-XXXX).");
                var navi = navis.FirstOrDefault(n => n.NaviId == naviId)
                           ?? throw new Fail(404, "Keine Galravan-App mit dieser Navi-ID gefunden.");
                if (links.Any(l => l.NaviId == naviId && l.IsOpen))
                    throw new Fail(400, "Mit diesem Fahrer besteht schon eine Verbindung oder Anfrage.");
                var link = new LinkInfo
                {
                    Id = links.Count == 0 ? 1 : links.Max(l => l.Id) + 1, NaviId = naviId, Status = "pending", Created = now,
                    Plate = S(b, "plate").Trim() is { Length: > 0 } p ? p : navi.Plate,
                    Driver = S(b, "driver").Trim() is { Length: > 0 } d ? d : navi.Driver, Note = S(b, "note").Trim(),
                };
                links.Add(link);
                return new { ok = true, plate = link.Plate };
            }
            case "link_remove":
            {
                var link = links.FirstOrDefault(l => l.Id.ToString() == S(b, "id")) ?? throw new Fail(404, "Diese Verbindung gibt es nicht.");
                links.Remove(link);
                trucks.RemoveAll(t => t.External && t.NaviId == link.NaviId);
                return new { ok = true };
            }
            case "company_settings":
                if (b.TryGetProperty("allowed_plates", out _))
                {
                    company.AllowedPlates = S(b, "allowed_plates").Split('\n').Select(x => x.Trim())
                        .Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    return new { ok = true };
                }
                if (S(b, "company").Trim() == "") throw new Fail(400, "Bitte den Firmennamen angeben.");
                if (!int.TryParse(S(b, "track_days"), out var days) || days is < 1 or > 365)
                    throw new Fail(400, "Aufbewahrungsfrist: bitte 1 bis 365 Tage.");
                company.Company = S(b, "company").Trim();
                company.TrackDays = days;
                company.ShareMap = S(b, "share_map") == "true";
                company.LicenseKeySetting = company.LicenseKey = S(b, "license_key").Trim();
                company.LicenseSource = company.LicenseKey != "" ? "Einstellung" : "";
                return new { ok = true };
            case "renew_token":
                Owner(me, "Nur der Inhaber kann den Fahrer-Code erneuern.");
                SetToken(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8));
                foreach (var t in trucks.Where(t => !t.External)) t.ConnectedAt = t.LastContact = null;   // alle Apps getrennt
                return new { ok = true };
            case "logo_upload":
                logo = Image(S(b, "image_base64")) ?? throw new Fail(400, "Das Bild konnte nicht gelesen werden.");
                company.Logo = Math.Max(now, company.Logo + 1);
                return new { ok = true };
            case "logo_delete":
                logo = null;
                company.Logo = 0;
                return new { ok = true };
            case "photo_set":
                if (S(b, "photo") == "1") (company.PhotoSrc, company.Photo) = ("", Math.Max(now, company.Photo + 1));
                else if (S(b, "photos") == "1") (company.PhotoSrc, company.Photo) = ("aus", 0);
                else
                {
                    photo = Image(S(b, "image_base64")) ?? throw new Fail(400, "Das Bild konnte nicht gelesen werden.");
                    (company.PhotoSrc, company.Photo) = ("eigen", Math.Max(now, company.Photo + 1));
                }
                return new { ok = true };
            case "add_user":
            {
                Owner(me, "Nur der Inhaber kann Kollegen verwalten.");
                var name = S(b, "name").Trim();
                var email = S(b, "email").Trim();
                var pw = S(b, "password").Trim();
                if (name == "") throw new Fail(400, "Bitte den Namen angeben – mit dem meldet sich die Person an.");
                if (users.Any(u => Same(u.Name, name))) throw new Fail(400, "Diesen Namen gibt es schon.");
                if (pw != "") CheckPassword(pw);
                var u = new Account
                {
                    Id = users.Max(x => x.Id) + 1, Name = name, Email = email, Password = pw, Created = now,
                    Status = pw != "" ? "active" : "invited",
                };
                users.Add(u);
                if (pw != "")
                    return new AddUserResult { Ok = true, Id = u.Id, Login = name, Active = true, LoginUrl = Site + "dispo/" };
                var link = Invite(u);
                return new AddUserResult { Ok = true, Id = u.Id, Login = name, Link = link, MailSent = email != "" };
            }
            case "set_user_password":
            {
                var u = Colleague(me, b);
                CheckPassword(S(b, "password"));
                (u.Password, u.Status) = (S(b, "password"), "active");
                return new { ok = true };
            }
            case "resend_invite":
            {
                var u = Colleague(me, b);
                if (u.Status != "invited") throw new Fail(400, "Die Person hat ihr Passwort schon festgelegt.");
                return new LinkResult { Ok = true, Link = Invite(u), MailSent = u.Email != "" };
            }
            case "remove_user":
            {
                var u = Colleague(me, b);
                users.Remove(u);
                foreach (var k in sessions.Where(s => s.Value.User == u.Id).Select(s => s.Key).ToList()) sessions.Remove(k);
                return new { ok = true };
            }
            case "change_password":
                if (S(b, "current_password") != me.Password) throw new Fail(400, "Das aktuelle Passwort ist falsch.");
                CheckPassword(S(b, "new_password"));
                me.Password = S(b, "new_password");
                return new { ok = true };
        }
        throw new Fail(400, "Unbekannte Aktion: " + action);
    }

    private object Login(HttpContext ctx, JsonElement b)
    {
        if (ctx.Request.Headers["X-Desktop-Token"].ToString() == "")
            throw new Fail(402, "Dieser PC ist nicht freigeschaltet – bitte die Lizenz prüfen.");
        var login = S(b, "email").Trim();
        var u = users.FirstOrDefault(x => x.Status == "active" && x.Password == S(b, "password")
                                          && (Same(x.Name, login) || (x.Email != "" && Same(x.Email, login))))
                ?? throw new Fail(401, "Name oder Passwort falsch.");
        var sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var csrf = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        sessions[sid] = (u.Id, csrf);
        ctx.Response.Cookies.Append("sid", sid, new CookieOptions { HttpOnly = true, Path = "/" });
        u.LastLogin = Fmt.Now;
        return new LoginResult { Ok = true, Csrf = csrf, Company = company.Company, User = Public(u, true) };
    }

    // ---- Regeln -------------------------------------------------------------------------

    private Truck TruckView(Truck stored)
    {
        long now = Fmt.Now;
        var t = Clone<Truck>(stored);
        var all = points[t.Plate];
        if (all.Count > 0)
        {
            var p = all[^1];
            (t.Lon, t.Lat, t.Speed, t.UpdatedAt) = (p[0], p[1], (int)p[2], (long)p[3]);
            if (all.Count > 1) t.Heading = Bearing(all[^2], p);
        }
        t.LastSeen = Math.Max(t.UpdatedAt ?? 0, t.LastContact ?? 0);
        t.Online = t.UpdatedAt >= now - Live;
        t.PhoneOnline = t.LastContact >= now - Live;
        var today = Points(t.Plate, DayStart(Fmt.Local(now)), now + 1);
        t.KmToday = Km(today);
        t.DriveMinToday = DriveMin(today);
        var o = orders.Where(x => Same(x.Plate, t.Plate) && x.IsOpen).MaxBy(x => x.CreatedAt);
        (t.OrderId, t.OrderStatus, t.OrderCustomer, t.OrderCity, t.OrderReference) =
            (o?.Id, o?.Status, o?.Customer, o?.City, o?.Reference);
        return t;
    }

    private Order OrderView(Job job)
    {
        var o = Clone<Order>(job);
        o.TrackReason = TrackReason(job);
        o.TrackValid = o.TrackReason == "" && o.TrackUrl != "";
        return o;
    }

    private static LinkInfo LinkView(LinkInfo stored)
    {
        var l = Clone<LinkInfo>(stored);
        l.StatusLabel = l.Status switch
        { "active" => "verbunden", "pending" => "wartet auf Bestätigung", "declined" => "abgelehnt", _ => l.Status };
        return l;
    }

    /// <summary>Warum der Kunden-Link nicht (mehr) gilt; leer = gültig.</summary>
    private static string TrackReason(Order o) =>
        o.Status is "angekommen" or "erledigt" ? "arrived"
        : o.Status is "storniert" or "abgelehnt" ? "cancelled"
        : o.TrackUntil < Fmt.Now ? "expired" : "";

    private TrackResult Track(string plate, string hours, string day)
    {
        if (FindTruck(plate) == null && !points.ContainsKey(plate)) throw new Fail(404, "Dieses Kennzeichen gibt es nicht.");
        long from, to;
        if (DateTime.TryParseExact(day, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var d))
            (from, to) = (DayStart(d), DayStart(d.AddDays(1)));
        else if (int.TryParse(hours, out var h) && h > 0)
            (from, to) = (Fmt.Now - h * 3600L, Fmt.Now + 1);
        else throw new Fail(400, "Bitte Stunden oder einen Tag angeben.");
        var list = Points(plate, from, to);
        return new TrackResult { Km = Km(list), DriveMin = DriveMin(list), Points = list, From = from, To = to };
    }

    private List<double[]> Points(string plate, long from, long to) =>
        points.TryGetValue(plate, out var all) ? all.Where(p => p[3] >= from && p[3] < to).ToList() : new();

    /// <summary>Strecke in km über den Großkreis.</summary>
    private static double Km(List<double[]> pts)
    {
        double km = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            double rad = Math.PI / 180, dLat = (pts[i][1] - pts[i - 1][1]) * rad, dLon = (pts[i][0] - pts[i - 1][0]) * rad;
            double a = Math.Pow(Math.Sin(dLat / 2), 2)
                       + Math.Cos(pts[i - 1][1] * rad) * Math.Cos(pts[i][1] * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
            km += 2 * 6371 * Math.Asin(Math.Sqrt(a));
        }
        return Math.Round(km, 2);
    }

    /// <summary>Fahrzeit: Abschnitte bis 10 Minuten, an deren Ende schneller als 3 km/h gefahren wurde.</summary>
    private static int DriveMin(List<double[]> pts)
    {
        double s = 0;
        for (int i = 1; i < pts.Count; i++)
            if (pts[i][2] > 3 && pts[i][3] - pts[i - 1][3] <= 600) s += pts[i][3] - pts[i - 1][3];
        return (int)Math.Round(s / 60);
    }

    private static int Bearing(double[] a, double[] b)
    {
        double rad = Math.PI / 180, dLon = (b[0] - a[0]) * rad;
        double y = Math.Sin(dLon) * Math.Cos(b[1] * rad);
        double x = Math.Cos(a[1] * rad) * Math.Sin(b[1] * rad) - Math.Sin(a[1] * rad) * Math.Cos(b[1] * rad) * Math.Cos(dLon);
        return (int)Math.Round((Math.Atan2(y, x) / rad + 360) % 360);
    }

    private static long DayStart(DateTime localDay) =>
        new DateTimeOffset(localDay.Date, Berlin.GetUtcOffset(localDay.Date)).ToUnixTimeSeconds();

    private static TimeZoneInfo FindBerlin()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"); }
        catch { return TimeZoneInfo.Local; }
    }

    private static void CheckOrder(Order o)
    {
        if (o.Plate.Trim() == "") throw new Fail(400, "Bitte Kennzeichen / Fahrer angeben.");
    }

    private static void CheckPassword(string pw)
    {
        if (pw.Length < 10) throw new Fail(400, "Das Passwort muss mindestens 10 Zeichen lang sein.");
    }

    private static void Owner(UserInfo me, string message)
    {
        if (!me.IsOwner) throw new Fail(403, message);
    }

    /// <summary>Ein Kollege, den der Inhaber verwalten darf (nicht der Inhaber selbst).</summary>
    private Account Colleague(UserInfo me, JsonElement b)
    {
        Owner(me, "Nur der Inhaber kann Kollegen verwalten.");
        var u = users.FirstOrDefault(x => x.Id.ToString() == S(b, "user_id")) ?? throw new Fail(404, "Diesen Zugang gibt es nicht.");
        if (u.IsOwner) throw new Fail(403, "Der Zugang des Inhabers wird hier nicht geändert.");
        return u;
    }

    /// <summary>Neuer Einladungslink, mit E-Mail-Adresse auch per Mail.</summary>
    private string Invite(Account u)
    {
        var link = Site + "dispo/einladung.php?t=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        if (u.Email != "") Mail(u.Email, "Einladung – Galravan", $"Einladung zur Disponenten-Seite von {company.Company}: {link}");
        return link;
    }

    private void ChangeState(Job o, string status, string? note, string? driver)
    {
        o.Status = status;
        o.UpdatedAt = Fmt.Now;
        o.Events.Add(new OrderEvent { Status = status, Note = note, Driver = driver, CreatedAt = o.UpdatedAt });
    }

    private void SetToken(string token)
    {
        company.AppToken = token;
        company.AppTokenDisplay = token[..4] + "-" + token[4..];
        company.ConnectLink = "galravan://verbinden?server=" + Uri.EscapeDataString(company.ApiUrl) + "&code=" + token;
    }

    private string NewTrackUrl() => Site + "track.php?t=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();

    private void Mail(string to, string subject, string text)
    {
        Outbox.Add((to, subject, text));
        Console.WriteLine($"[Mail an {to}] {subject}: {text}");
    }

    /// <summary>Bild aus einem data:-URL oder reinem Base64 (null = keins).</summary>
    private static byte[]? Image(string data)
    {
        if (data == "") return null;
        try { return Convert.FromBase64String(data[(data.IndexOf(',') + 1)..]) is { Length: > 0 } bytes ? bytes : null; }
        catch (FormatException) { throw new Fail(400, "Das Bild konnte nicht gelesen werden."); }
    }

    private Truck AddTruck(Truck t)
    {
        trucks.Add(t);
        points.TryAdd(t.Plate, new());
        return t;
    }

    private Truck? FindTruck(string plate) => trucks.FirstOrDefault(t => Same(t.Plate, plate));

    private Job FindOrder(string id) => orders.FirstOrDefault(o => o.Id == id) ?? throw new Fail(404, "Diesen Auftrag gibt es nicht.");

    private static UserInfo Public(UserInfo u, bool me = false)
    {
        var c = Clone<UserInfo>(u);
        c.Me = me;
        return c;
    }

    private static T Clone<T>(T o) => Json.Parse<T>(Json.Write(o!))!;

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Wert eines Feldes als Text ("" = fehlt oder null).</summary>
    private static string S(JsonElement b, string key) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(key, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString()!,
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => "",
            }
            : "";
}

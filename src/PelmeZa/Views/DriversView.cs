/*
 * Builds, in code, a WPF page for connecting and managing drivers. It has five cards: the
 * connection QR code with manual server and driver-code details, a form to pre-register a plate,
 * external-driver links addressed by navi ID, the truck grid, and a plate allowlist. RenderInfo
 * fills the QR and text fields from Store.Info, and RenderTrucks fills the grid from Store.Trucks.
 * Both are subscribed to store events, and RefreshAsync runs both and then fetches the link list
 * from the API. Write actions post to the API and then reload the store or the links, so the grids
 * change by re-rendering and are never edited in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelmeZa.Core;
using QRCoder;

namespace PelmeZa.Views;

/// <summary>
/// QR-Code zum Verbinden der Fahrer-App anzeigen und ausdrucken, Fremdfahrer, Fahrzeugliste.
/// </summary>
public sealed class DriversView : ViewBase
{
    /// <summary>
    /// Fixed 220-pixel square whose Source is set by RenderInfo, or cleared when there is no
    /// connect link.
    /// </summary>
    private readonly Image qr = new() { Width = 220, Height = 220, Margin = new Thickness(0, 0, 20, 0) };
    private readonly TextBlock apiUrl = new() { FontFamily = new FontFamily("Consolas") };
    private readonly TextBlock token = new() { FontFamily = new FontFamily("Consolas"), FontSize = 16, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock licInfo = new() { Style = Ui.St("DimText"), Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock trackDays = new() { Style = Ui.St("DimText"), Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBox plate = new() { Width = 180 };
    private readonly TextBox driver = new() { Width = 240 };
    private readonly DataGrid grid = new() { MaxHeight = 460 };
    /// <summary>
    /// Assigned in the constructor to the list card's heading, so that RenderTrucks can rewrite it
    /// with the current truck count.
    /// </summary>
    private readonly TextBlock countText;
    /// <summary>
    /// Letters are uppercased as they are typed, matching the SN-XXXX-XXXX form asked for in the
    /// hint and error text.
    /// </summary>
    private readonly TextBox linkNavi = new() { Width = 170, FontFamily = new FontFamily("Consolas"), CharacterCasing = CharacterCasing.Upper };
    private readonly TextBox linkPlate = new() { Width = 150 };
    private readonly TextBox linkDriver = new() { Width = 200 };
    private readonly TextBox linkNote = new() { Width = 220 };
    private readonly DataGrid links = new() { MaxHeight = 320 };
    private readonly TextBlock linkMsg = new() { Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Allowlist editor with one plate per line. RenderInfo fills it by joining
    /// Store.Info.AllowedPlates with newlines. The save button posts the raw text unchanged, so no
    /// splitting or validation happens in this class.
    /// </summary>
    private readonly TextBox allowed = new()
    {
        AcceptsReturn = true,
        MinHeight = 90,
        TextWrapping = TextWrapping.Wrap,
        VerticalContentAlignment = VerticalAlignment.Top,
        FontFamily = new FontFamily("Consolas"),
    };

    /// <summary>
    /// The order of the Card calls at the end sets the top-to-bottom order of the page. The store
    /// subscriptions are made last, after every control exists.
    /// </summary>
    public DriversView(DataStore store) : base(store)
    {
        var qrBox = new StackPanel { Orientation = Orientation.Horizontal };
        qrBox.Children.Add(qr);
        var steps = new StackPanel { MaxWidth = 560 };
        steps.Children.Add(new TextBlock
        {
            Text = "1. Galravan auf dem Handy installieren und starten (truck-app.example/app).",
            Margin = new Thickness(0, 0, 0, 4),
        });
        steps.Children.Add(new TextBlock
        {
            Text = "2. In der Einrichtung „QR-Code scannen“ tippen (oder später: Einstellungen → Spedition verbinden).",
            Margin = new Thickness(0, 0, 0, 4),
        });
        steps.Children.Add(new TextBlock
        {
            Text = "3. Diesen Code scannen, Kennzeichen eingeben – fertig. Aufträge und Live-Tracking laufen dann automatisch.",
            Margin = new Thickness(0, 0, 0, 12),
        });
        steps.Children.Add(new TextBlock { Text = "Alternativ von Hand in der App eintragen:", Style = Ui.St("DimText") });
        // The Server and Fahrer-Code values are empty until RenderInfo runs and copies them from
        // Store.Info.
        steps.Children.Add(Ui.Row(new Thickness(0, 4, 0, 0), new TextBlock { Text = "Server: ", Foreground = Ui.Res("Dim") }, apiUrl));
        steps.Children.Add(Ui.Row(new Thickness(0, 4, 0, 0), new TextBlock { Text = "Fahrer-Code: ", Foreground = Ui.Res("Dim") }, token));
        steps.Children.Add(licInfo);
        var printBtn = Btn("QR-Code drucken …", (_, _) => PrintQr(), "SmallSec");
        printBtn.Margin = new Thickness(0, 12, 0, 0);
        printBtn.HorizontalAlignment = HorizontalAlignment.Left;
        steps.Children.Add(printBtn);
        qrBox.Children.Add(steps);

        var qrCard = new StackPanel();
        qrCard.Children.Add(H2("📱 Fahrer verbinden"));
        qrCard.Children.Add(qrBox);
        qrCard.Children.Add(trackDays);

        var addCard = new StackPanel();
        addCard.Children.Add(H2("Fahrer / Kennzeichen anlegen"));
        addCard.Children.Add(Dim("Lege ein Kennzeichen vorab an, damit es sofort in der Auftrags-Auswahl auftaucht. " +
                                 "Sobald sich die App mit diesem Kennzeichen verbindet, erscheint der Fahrer automatisch – auch ohne ihn hier anzulegen."));
        var row = new WrapPanel();
        row.Children.Add(Ui.Field("Kennzeichen *", plate));
        row.Children.Add(Ui.Field("Fahrername", driver));
        var addBtn = Btn("Speichern", async (_, _) => await AddAsync());
        addBtn.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(addBtn);
        addCard.Children.Add(row);

        // ─── Fremdfahrer ────────────────────
        links.Columns.Add(Col("Kennzeichen", nameof(LinkInfo.Plate), 120));
        links.Columns.Add(Col("Fahrer", nameof(LinkInfo.DriverText), 200));
        links.Columns.Add(Col("Navi-ID", nameof(LinkInfo.NaviId), 120));
        links.Columns.Add(BadgeCol("Status", nameof(LinkInfo.StatusLabel), nameof(LinkInfo.StatusColor), 170));
        links.Columns.Add(Col("Live-Tracking", nameof(LinkInfo.TrackingText), double.NaN, true));
        links.Columns.Add(Col("Seit", nameof(LinkInfo.SinceText), 130));
        links.Margin = new Thickness(0, 12, 0, 0);

        var linksCard = new StackPanel();
        linksCard.Children.Add(H2("🔗 Fremdfahrer (Subunternehmer, Fahrer anderer Firmen)"));
        linksCard.Children.Add(Dim(
            "Fahrer, die nicht über euren QR-Code verbunden sind, erreicht ihr über ihre Navi-ID (Form SN-XXXX-XXXX). " +
            "Die steht in der Galravan-App unter „Aufträge“. Der Fahrer muss eure Anfrage in seiner App bestätigen – " +
            "danach schickt ihr ihm Aufträge unter seinem Kennzeichen. Live-Tracking bekommt nur die Firma, für die er " +
            "gerade fährt: das stellt er in seinem Navi ein („Ich fahre gerade für …“)."));
        var linkRow = new WrapPanel();
        linkRow.Children.Add(Ui.Field("Navi-ID *", linkNavi));
        linkRow.Children.Add(Ui.Field("Kennzeichen (leer = aus seiner App)", linkPlate));
        linkRow.Children.Add(Ui.Field("Name / Firma", linkDriver));
        linkRow.Children.Add(Ui.Field("Notiz", linkNote));
        var linkBtn = Btn("Anfrage schicken", async (_, _) => await AddLinkAsync());
        linkBtn.VerticalAlignment = VerticalAlignment.Bottom;
        linkRow.Children.Add(linkBtn);
        linksCard.Children.Add(linkRow);
        linksCard.Children.Add(linkMsg);
        linksCard.Children.Add(links);
        linksCard.Children.Add(Ui.Row(new Thickness(0, 10, 0, 0),
            Btn("📨 Auftrag senden", async (_, _) =>
            {
                // Orders can only be sent to links whose Status is exactly "active". Any other
                // selection, or no selection, makes the button do nothing, with no message.
                if (links.SelectedItem is LinkInfo li && li.Status == "active")
                    await OrderDialog.CreateAsync(Store, li.Plate);
            }, "Sec"),
            Btn("Beenden / Zurückziehen", async (_, _) => await RemoveLinkAsync(), "Danger")));

        grid.Columns.Add(Col("", nameof(Truck.KindText), 110));
        grid.Columns.Add(Col("Kennzeichen", nameof(Truck.Plate), 130));
        grid.Columns.Add(Col("Fahrer", nameof(Truck.DriverText), 160));
        grid.Columns.Add(BadgeCol("Tracking", nameof(Truck.StateLabel), nameof(Truck.StateColor), 120));
        grid.Columns.Add(Col("km heute", nameof(Truck.KmText), 90));
        grid.Columns.Add(Col("Fahrzeit heute", nameof(Truck.DriveText), 115));
        grid.Columns.Add(Col("Handy / App", nameof(Truck.PhoneText), 170));
        grid.Columns.Add(Col("Letzte Position", nameof(Truck.LastPosText), double.NaN, true));
        // Double-clicking does the same as the Details button below and opens the driver window
        // for the selected plate.
        grid.MouseDoubleClick += (_, _) =>
        {
            if (grid.SelectedItem is Truck t) DriverWindow.Open(Store, t.Plate);
        };

        countText = H2("Verbundene Fahrer & Kennzeichen");
        var listCard = new StackPanel();
        listCard.Children.Add(countText);
        listCard.Children.Add(Dim(
            "„📱 verbunden“ heißt: Die Galravan-App auf diesem Handy hat sich in den letzten 5 Minuten gemeldet. " +
            "Steht dort „offline“, ist die App zu oder das Handy ohne Netz."));
        listCard.Children.Add(grid);
        listCard.Children.Add(Ui.Row(new Thickness(0, 10, 0, 0),
            Btn("Details", (_, _) =>
            {
                if (grid.SelectedItem is Truck t) DriverWindow.Open(Store, t.Plate);
            }, "Sec"),
            Btn("📨 Auftrag senden", async (_, _) =>
            {
                if (grid.SelectedItem is Truck t) await OrderDialog.CreateAsync(Store, t.Plate);
            }, "Sec"),
            Btn("Entfernen", async (_, _) => await RemoveAsync(), "Danger")));

        var whitelistCard = new StackPanel();
        whitelistCard.Children.Add(H2("Erlaubte Kennzeichen"));
        whitelistCard.Children.Add(Dim(
            "Leer lassen = jedes Kennzeichen darf sich mit dem QR-Code verbinden. " +
            "Trägst du hier Kennzeichen ein (eins pro Zeile), dürfen nur diese Fahrzeuge Aufträge abrufen und Positionen senden."));
        whitelistCard.Children.Add(allowed);
        var wlSave = Btn("Speichern", async (_, _) =>
        {
            // Runs only when Try reports success. Reloading the info then refreshes Store.Info, so
            // InfoChanged re-renders the allowlist box from the stored values.
            if (await Try(() => Api.PostAsync("company_settings", new { allowed_plates = allowed.Text })))
            {
                await Store.LoadInfoAsync();
                Ui.Info("✓ Gespeichert.");
            }
        });
        wlSave.Margin = new Thickness(0, 10, 0, 0);
        wlSave.HorizontalAlignment = HorizontalAlignment.Left;
        whitelistCard.Children.Add(wlSave);

        var root = new StackPanel();
        root.Children.Add(H1("Fahrer & Fahrzeuge"));
        root.Children.Add(Card(qrCard));
        root.Children.Add(Card(addCard));
        root.Children.Add(Card(linksCard));
        root.Children.Add(Card(listCard));
        root.Children.Add(Card(whitelistCard));
        Content = Page(root);

        // The grid is re-rendered only while the view is visible. A hidden view catches up when
        // RefreshAsync runs. InfoChanged, by contrast, re-renders unconditionally.
        Store.TrucksChanged += () =>
        {
            if (IsVisible) RenderTrucks();
        };
        Store.InfoChanged += RenderInfo;
    }

    /// <summary>
    /// Re-renders from the data the store already holds, then awaits the link request. The trucks
    /// are therefore on screen before the links arrive.
    /// </summary>
    public override async Task RefreshAsync()
    {
        RenderInfo();
        RenderTrucks();
        await LoadLinksAsync();
    }

    private void RenderInfo()
    {
        var info = Store.Info;
        apiUrl.Text = info.ApiUrl;
        token.Text = info.AppTokenDisplay;
        // Beta takes precedence over a license key. If both are off or empty, a hint points to the
        // settings. For example, Beta=false with LicenseKey "ABC" shows "Firmenlizenz der App:
        // ABC".
        licInfo.Text = info.Beta ? "Kostenlose Beta: " + info.BetaLabel
            : info.LicenseKey != "" ? "Firmenlizenz der App: " + info.LicenseKey
            : "Keine Firmenlizenz für die App hinterlegt (Einstellungen).";
        trackDays.Text = "Datenschutz: Die Position wird nur gesendet, wenn der Fahrer in der App zustimmt. " +
                         "Er kann jederzeit pausieren (Privatfahrt). Fahrtverläufe werden nach " + info.TrackDays +
                         " Tagen gelöscht. Bitte die Fahrer vorab informieren (Betriebsrat/Datenschutz beachten).";
        // Each InfoChanged overwrites the box, so unsaved edits are replaced whenever the info is
        // reloaded.
        allowed.Text = string.Join(Environment.NewLine, info.AllowedPlates);
        // An empty connect link clears the image instead of encoding an empty string. PrintQr
        // checks the same condition.
        qr.Source = info.ConnectLink != "" ? QrImage(info.ConnectLink) : null;
    }

    private void RenderTrucks()
    {
        countText.Text = "Verbundene Fahrer & Kennzeichen (" + Store.Trucks.Count + ")";
        // Binds a new list sorted by plate with the default string comparer rather than the
        // store's own collection. For example, "B-AB 1" is listed before "M-XY 9".
        grid.ItemsSource = Store.Trucks.OrderBy(t => t.Plate).ToList();
    }

    // ─── Fremdfahrer ─────────────────────────

    private async Task LoadLinksAsync()
    {
        try
        {
            // On ApiException the grid keeps its previous items and no message is shown. Other
            // exception types are not caught here.
            links.ItemsSource = (await Api.GetAsync<LinksResult>("links")).Links;
        }
        catch (ApiException) { }
    }

    private async Task AddLinkAsync()
    {
        linkMsg.Text = "";
        // Blank or whitespace-only input is rejected before any request is sent. The message label
        // is cleared first, so an earlier result does not linger.
        if (linkNavi.Text.Trim() == "")
        {
            linkMsg.Foreground = Ui.Res("Bad");
            linkMsg.Text = "Bitte die Navi-ID des Fahrers eingeben (SN-XXXX-XXXX).";
            return;
        }
        try
        {
            var r = await Api.PostAsync<System.Text.Json.JsonElement>("link_add", new
            {
                navi_id = linkNavi.Text.Trim(),
                plate = linkPlate.Text.Trim(),
                driver = linkDriver.Text.Trim(),
                note = linkNote.Text.Trim(),
            });
            // The plate is read from the reply because the plate field may be left empty and then
            // comes from the driver's app. If the reply has no "plate", or it is null, the message
            // shows an empty plate.
            var plate = r.TryGetProperty("plate", out var p) ? p.GetString() ?? "" : "";
            linkMsg.Foreground = Ui.Res("Ok");
            linkMsg.Text = "✓ Anfrage an " + plate + " geschickt. Sobald der Fahrer in seiner App bestätigt, könnt ihr ihm Aufträge schicken.";
            // The inputs are cleared only after a successful request. On an ApiException they stay
            // filled for correction, and the server's message is shown in red.
            linkNavi.Text = "";
            linkPlate.Text = "";
            linkDriver.Text = "";
            linkNote.Text = "";
            await LoadLinksAsync();
        }
        catch (ApiException e)
        {
            linkMsg.Foreground = Ui.Res("Bad");
            linkMsg.Text = e.Message;
        }
    }

    private async Task RemoveLinkAsync()
    {
        if (links.SelectedItem is not LinkInfo li) return;
        // Only links with IsOpen ask for confirmation. Other links are removed straight away when
        // the button is pressed.
        if (li.IsOpen && !Ui.Confirm("Verbindung zu " + li.Plate + " beenden? Der Fahrer bekommt dann keine Aufträge mehr von euch und ihr seht seinen Standort nicht mehr.")) return;
        // After removal both the links and the trucks are reloaded, because external drivers also
        // appear in the truck grid (see Truck.External in RemoveAsync).
        if (await Try(() => Api.PostAsync("link_remove", new { id = li.Id })))
        {
            await LoadLinksAsync();
            await Store.LoadTrucksAsync();
        }
    }

    /// <summary>QR-Code des übergebenen Textes als Bild.</summary>
    public static BitmapImage? QrImage(string text, int px = 10)
    {
        // Error correction level M lets a scanner recover about 15 percent of damaged modules. px
        // is the pixel size of each module: the screen uses 10, and the printout uses 20 for a
        // sharper image. The generator and the code data are disposed once the PNG bytes have been
        // produced.
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return ImageWindow.Load(new PngByteQRCode(data).GetGraphic(px));
    }

    private void PrintQr()
    {
        // Without a connect link there is nothing to print, so the print dialog is not even
        // opened.
        if (Store.Info.ConnectLink == "") return;
        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;
        // The page is built only for printing and never joins the visual tree. It is as wide as
        // the printable area, with a 40-unit margin.
        var page = new StackPanel { Width = dlg.PrintableAreaWidth, Margin = new Thickness(40) };
        page.Children.Add(new TextBlock
        {
            Text = Store.Info.Company, FontSize = 28, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        page.Children.Add(new TextBlock
        {
            Text = "Galravan-App verbinden", FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 20),
        });
        page.Children.Add(new Image
        {
            Source = QrImage(Store.Info.ConnectLink, 20),
            Width = 380, Height = 380,
        });
        page.Children.Add(new TextBlock
        {
            Text = "In der App: Einrichtung → „QR-Code scannen“, dann Kennzeichen eingeben.",
            FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 6), TextAlignment = TextAlignment.Center,
        });
        page.Children.Add(new TextBlock
        {
            Text = "Fahrer-Code: " + Store.Info.AppTokenDisplay, FontSize = 16,
            FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // Measure and Arrange are needed because the page is never laid out on screen. Without
        // them it would have no size or positions when it is handed to PrintVisual.
        page.Measure(new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight));
        page.Arrange(new Rect(new Point(0, 0), page.DesiredSize));
        dlg.PrintVisual(page, "Galravan QR-Code");
    }

    private async Task AddAsync()
    {
        // A plate is required and the driver name is optional. Both are trimmed before they are
        // checked and sent.
        if (plate.Text.Trim() == "")
        {
            Ui.Error("Bitte ein Kennzeichen eingeben.");
            return;
        }
        if (await Try(() => Api.PostAsync("add_truck", new
        {
            plate = plate.Text.Trim(), driver = driver.Text.Trim(),
        })))
        {
            // The form is cleared only on success, and the store reload then brings the new plate
            // into the grid through TrucksChanged.
            plate.Text = "";
            driver.Text = "";
            await Store.LoadTrucksAsync();
        }
    }

    private async Task RemoveAsync()
    {
        // Does nothing when no truck is selected.
        if (grid.SelectedItem is not Truck t) return;
        // External drivers cannot be deleted here. Their connection is ended through the link list
        // instead, and the user is pointed there.
        if (t.External)
        {
            Ui.Info(t.Plate + " ist ein Fremdfahrer – beenden kannst du die Verbindung oben unter „Fremdfahrer“.");
            return;
        }
        // The confirmation warns that a plate whose app connects again will reappear, so deleting
        // does not block the plate. Blocking a plate is done through the allowlist.
        if (!Ui.Confirm(t.Plate + " aus der Übersicht entfernen? Verbindet sich die App wieder, taucht das Kennzeichen erneut auf."))
            return;
        if (await Try(() => Api.PostAsync("delete_truck", new { plate = t.Plate })))
            await Store.LoadTrucksAsync();
    }
}

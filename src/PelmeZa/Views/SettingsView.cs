/*
 * A settings page built entirely in code: the constructor creates the controls, arranges them in
 * cards and wires each button to an async handler. Most handlers validate input, post to an Api
 * endpoint and, on success, call Store.LoadInfoAsync. Render, subscribed to Store.InfoChanged,
 * then copies Store.Info back into the controls. The user list is separate: RefreshAsync renders
 * and then calls LoadUsersAsync, which sets canManage. UpdateUserButtons reads canManage, so it
 * must run after that load. Image changes follow one path: pick or download the bytes, crop them,
 * post them as Base64, then reload the info.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PelmeZa.Core;

namespace PelmeZa.Views;

/// <summary>Einstellungen (Admin): Firma, Kopfbild, Logo, Fahrer-Code, Disponenten, eigener Zugang und
/// Programm.</summary>
public sealed class SettingsView : ViewBase
{
    private readonly TextBox firmName;
    private readonly TextBox trackDays;
    private readonly CheckBox shareMap;
    private readonly TextBox appLicense;
    private readonly TextBlock licHint;
    private readonly TextBlock tokenText;
    private readonly Button renewBtn;
    private readonly DataGrid users;
    private readonly StackPanel addUserPanel;
    private readonly TextBlock ownerOnly;
    private readonly TextBox uName, uEmail, uPw;
    private readonly PasswordBox pwOld, pwNew;
    private readonly TextBlock meText;
    private readonly Button userPwBtn, userLinkBtn, userRemoveBtn;
    private readonly CheckBox autostart;
    private readonly TextBlock progInfo;

    private readonly TextBlock photoState;
    private readonly Button photoCropBtn;
    private readonly Button logoCropBtn;

    public SettingsView(DataStore store) : base(store)
    {
        // The readonly control fields are created first because the layout code below and the
        // handlers refer to them.
        firmName = new TextBox { MaxLength = 120 };
        trackDays = new TextBox { Width = 90 };
        shareMap = new CheckBox { Content = "Karte im Kunden-Link zeigen (Empfänger sehen den LKW auf einer kleinen Karte; aus = nur Ankunftszeit und Entfernung)" };
        // CharacterCasing only converts letters the user types, so the key from Render is shown
        // exactly as stored, while SaveFirmAsync sends edited keys in upper case.
        appLicense = new TextBox { FontFamily = new FontFamily("Consolas"), CharacterCasing = CharacterCasing.Upper };
        licHint = new TextBlock { Style = Ui.St("DimText"), Margin = new Thickness(0, 6, 0, 0) };
        tokenText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 16, FontWeight = FontWeights.SemiBold };
        users = new DataGrid { MaxHeight = 360 };
        addUserPanel = new StackPanel();
        // Starts collapsed; LoadUsersAsync later sets it to the opposite of addUserPanel's
        // visibility.
        ownerOnly = new TextBlock { Style = Ui.St("DimText"), Text = "Disponenten anlegen und entfernen kann der Inhaber des Zugangs.", Visibility = Visibility.Collapsed };
        uName = new TextBox { Width = 200 };
        uEmail = new TextBox { Width = 240 };
        uPw = new TextBox { Width = 200, FontFamily = new FontFamily("Consolas") };
        pwOld = new PasswordBox { Width = 220 };
        pwNew = new PasswordBox { Width = 220 };
        meText = new TextBlock { Style = Ui.St("DimText") };
        autostart = new CheckBox { Content = "Mit Windows starten" };
        progInfo = new TextBlock { Style = Ui.St("DimText") };
        photoState = new TextBlock { Style = Ui.St("DimText"), Margin = new Thickness(0, 4, 0, 0) };

        var page = new StackPanel { MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Left };

        page.Children.Add(H1("Einstellungen"));

        // --- Firma ---
        var firm = new StackPanel();
        firm.Children.Add(H2("Firma"));
        var fr = new WrapPanel();
        fr.Children.Add(Ui.Field("Firmenname (erscheint in der Fahrer-App)", firmName, 360));
        fr.Children.Add(Ui.Field("Fahrtverläufe aufbewahren (Tage)", trackDays, 220));
        firm.Children.Add(fr);
        firm.Children.Add(shareMap);
        firm.Children.Add(new TextBlock { Text = "Firmenlizenz der Navi-App (nach der Beta) – steckt dann im QR-Code für die Fahrer",
            Style = Ui.St("Label"), Margin = new Thickness(0, 12, 0, 3) });
        firm.Children.Add(appLicense);
        firm.Children.Add(licHint);
        // The async lambda awaits the save, so errors surface inside SaveFirmAsync and not in a
        // task left unobserved.
        var firmSave = Btn("Speichern", async (_, _) => await SaveFirmAsync());
        firmSave.HorizontalAlignment = HorizontalAlignment.Left;
        firmSave.Margin = new Thickness(0, 12, 0, 0);
        firm.Children.Add(firmSave);
        page.Children.Add(Card(firm));

        // --- Header / Kopfbild ---
        var photo = new StackPanel();
        photo.Children.Add(H2("Header / Kopfbild"));
        photo.Children.Add(Dim("Das Bild oben im Kopf – hier, auf der Disponenten-Seite, auf eurer "
            + "Anmeldeseite und im Kunden-Link. Es wird immer über die ganze Breite gezeigt. Nach dem "
            + "Auswählen legt ihr den Ausschnitt selbst fest – egal wie groß das Foto ist. Freie "
            + "LKW-Fotos zum Aussuchen gibt es zusätzlich auf der Disponenten-Seite."));
        photo.Children.Add(photoState);
        // Kept in a field because Render enables it only when an image exists to recrop.
        photoCropBtn = Btn("Ausschnitt ändern", async (_, _) => await RecropPhotoAsync(), "Sec");
        // The two preset buttons post bodies that differ only in the property name (photo or
        // photos); the photo_set endpoint decides what each means.
        photo.Children.Add(Ui.Row(new Thickness(0, 6, 0, 0),
            Btn("Eigenes Foto hochladen …", async (_, _) => await UploadPhotoAsync()),
            photoCropBtn,
            Btn("Galravan-Standardfoto", async (_, _) => await PhotoSetAsync(new { photo = 1 }, "Galravan-Standardfoto aktiv."), "Sec"),
            Btn("Gezeichnete LKW statt Foto", async (_, _) => await PhotoSetAsync(new { photos = 1 }, "Der Kopf zeigt wieder die gezeichneten LKW."), "Sec")));
        page.Children.Add(Card(photo));

        // --- Logo ---
        var logo = new StackPanel();
        logo.Children.Add(H2("Firmenlogo"));
        logo.Children.Add(Dim("Erscheint oben im Kopf und auf den Aufliegern eurer LKW – hier und auf "
            + "der Disponenten-Seite. PNG, JPEG oder WebP – nach dem Auswählen schneidet ihr es passend "
            + "zu. Ohne Logo steht dort der Firmenname."));
        logoCropBtn = Btn("Ausschnitt ändern", async (_, _) => await RecropLogoAsync(), "Sec");
        logo.Children.Add(Ui.Row(new Thickness(0, 6, 0, 0),
            Btn("Logo hochladen …", async (_, _) => await UploadLogoAsync()),
            logoCropBtn,
            Btn("Logo entfernen", async (_, _) =>
            {
                // The logo is deleted only after confirmation, and the info is reloaded only if
                // the post succeeded; the reload lets Render disable logoCropBtn.
                if (!Ui.Confirm("Firmenlogo entfernen?")) return;
                if (await Try(() => Api.PostAsync("logo_delete", new { })))
                    await Store.LoadInfoAsync();
            }, "Sec")));
        page.Children.Add(Card(logo));

        // --- Fahrer-Code ---
        var tok = new StackPanel();
        tok.Children.Add(H2("Fahrer-Code"));
        tok.Children.Add(Ui.Row(new Thickness(0, 0, 0, 8),
            new TextBlock { Text = "Aktueller Code: ", VerticalAlignment = VerticalAlignment.Center },
            tokenText));
        tok.Children.Add(Dim("Der Code steckt im QR-Code „Fahrer verbinden“. Erneuerst du ihn, sind ALLE "
            + "Fahrer-Apps getrennt und müssen den neuen QR-Code scannen – sinnvoll, wenn ein Handy "
            + "verloren ging oder jemand die Firma verlassen hat."));
        renewBtn = Btn("Fahrer-Code erneuern", async (_, _) => await RenewTokenAsync(), "Danger");
        renewBtn.HorizontalAlignment = HorizontalAlignment.Left;
        tok.Children.Add(renewBtn);
        page.Children.Add(Card(tok));

        // --- Kollegen ---
        var usr = new StackPanel();
        usr.Children.Add(H2("Kollegen (Disponenten)"));
        // Columns bind by property name strings on the row objects; a misspelled name gives an
        // empty column without any error.
        users.Columns.Add(Col("Name", "NameText", 190));
        users.Columns.Add(Col("E-Mail", "Email", double.NaN, star: true));
        users.Columns.Add(Col("Rolle", "RoleLabel", 100));
        users.Columns.Add(Col("Status", "StatusLabel", 120));
        users.Columns.Add(Col("Zuletzt angemeldet", "LastLoginText", 150));
        // Any selection change re-evaluates which per-user actions apply to the selected row.
        users.SelectionChanged += (_, _) => UpdateUserButtons();
        usr.Children.Add(users);
        userPwBtn = Btn("Passwort setzen", async (_, _) => await SetUserPwAsync(), "SmallSec");
        userLinkBtn = Btn("Einladungslink", async (_, _) => await InviteLinkAsync(), "SmallSec");
        userRemoveBtn = Btn("Entfernen", async (_, _) => await RemoveUserAsync(), "SmallDanger");
        usr.Children.Add(Ui.Row(new Thickness(0, 8, 0, 0), userPwBtn, userLinkBtn, userRemoveBtn));

        addUserPanel.Children.Add(new TextBlock { Text = "➕ Disponent anlegen",
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 18, 0, 0) });
        var addFields = new WrapPanel();
        addFields.Children.Add(Ui.Field("Name * (= Anmeldename)", uName, double.NaN));
        addFields.Children.Add(Ui.Field("E-Mail-Adresse (freiwillig)", uEmail, double.NaN));
        // Asks Ui.RandomPassword for 12 characters, above the 10-character minimum that
        // AddUserAsync enforces.
        var gen = Btn("Erzeugen", (_, _) => uPw.Text = Ui.RandomPassword(12), "SmallSec");
        gen.VerticalAlignment = VerticalAlignment.Bottom;
        gen.Margin = new Thickness(0, 0, 12, 4);
        addFields.Children.Add(Ui.Field("Passwort (mind. 10 Zeichen – leer = Einladungslink)", uPw, double.NaN));
        addFields.Children.Add(gen);
        addUserPanel.Children.Add(addFields);
        var addBtn = Btn("Disponent anlegen", async (_, _) => await AddUserAsync());
        addBtn.HorizontalAlignment = HorizontalAlignment.Left;
        addBtn.Margin = new Thickness(0, 12, 0, 6);
        addUserPanel.Children.Add(addBtn);
        addUserPanel.Children.Add(Dim("Angemeldet wird mit dem Namen. Die E-Mail-Adresse ist freiwillig – nur für die "
            + "Einladung per Mail und „Passwort vergessen“. Mit Passwort: Der Zugang ist sofort aktiv – "
            + "du gibst Name und Passwort selbst weiter (z. B. per WhatsApp). Ohne Passwort: Es gibt "
            + "einen Einladungslink zum Kopieren (mit E-Mail-Adresse auch per Mail), mit dem die Person ihr Passwort selbst festlegt."));
        usr.Children.Add(addUserPanel);
        usr.Children.Add(ownerOnly);
        page.Children.Add(Card(usr));

        // --- Mein Zugang ---
        var me = new StackPanel();
        me.Children.Add(H2("Mein Zugang"));
        me.Children.Add(meText);
        var changeRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        changeRow.Children.Add(Ui.Field("Aktuelles Passwort", pwOld, double.NaN));
        changeRow.Children.Add(Ui.Field("Neues Passwort (mind. 10 Zeichen)", pwNew, double.NaN));
        var changeBtn = Btn("Passwort ändern", async (_, _) => await ChangePwAsync(), "Sec");
        changeBtn.VerticalAlignment = VerticalAlignment.Bottom;
        changeRow.Children.Add(changeBtn);
        me.Children.Add(changeRow);
        page.Children.Add(Card(me));

        // --- Programm ---
        var prog = new StackPanel();
        prog.Children.Add(H2("Programm"));
        prog.Children.Add(progInfo);
        prog.Children.Add(autostart);
        // The initial state is set before Checked and Unchecked are subscribed, so opening the
        // page never calls Autostart.Set.
        autostart.IsChecked = Autostart.Enabled;
        autostart.Checked += (_, _) => Autostart.Set(true);
        autostart.Unchecked += (_, _) => Autostart.Set(false);
        prog.Children.Add(Ui.Row(new Thickness(0, 12, 0, 0),
            Btn("Lizenz dieses PCs …", (_, _) =>
                new LicenseInfoWindow { Owner = Window.GetWindow(this) }.ShowDialog(), "Sec"),
            Btn("Nach Updates suchen", async (_, _) => await Updater.CheckAsync(Window.GetWindow(this), true), "Sec"),
            Btn("Webseite öffnen", (_, _) => Ui.OpenUrl(Config.WebDispoUrl), "Sec")));
        page.Children.Add(Card(prog));

        Content = Page(page);
        // The handlers below never call Render directly; the controls refresh when InfoChanged
        // fires.
        Store.InfoChanged += Render;
    }

    // ---------- Bildauswahl: Datei wählen, danach Ausschnitt festlegen ------------

    private const string ImgFilter = "Bilder (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp";
    /// <summary>
    /// 30 × 1024 × 1024 = 31,457,280 bytes. PickImage compares with &gt;, so a file of exactly this
    /// size is still accepted.
    /// </summary>
    private const int MaxPick = 30 * 1024 * 1024;

    /// <summary>Bild von der Festplatte lesen (null = abgebrochen oder zu groß).</summary>
    private static byte[]? PickImage(string title)
    {
        // ShowDialog returns bool?, so != true treats both Cancel and null as an abort.
        var dlg = new OpenFileDialog { Filter = ImgFilter, Title = title };
        if (dlg.ShowDialog() != true) return null;
        // The size is read from the file system before ReadAllBytes, so an oversized file is never
        // loaded into memory.
        if (new System.IO.FileInfo(dlg.FileName).Length > MaxPick)
        { Ui.Error("Das Bild ist zu groß (max. 30 MB)."); return null; }
        return System.IO.File.ReadAllBytes(dlg.FileName);
    }

    /// <summary>
    /// Both crop helpers pass a fixed argument set to CropWindow.Run, owned by this view's window;
    /// callers treat a null result as nothing to save.
    /// </summary>
    private byte[]? CropLogo(byte[] bytes)
        => CropWindow.Run(Window.GetWindow(this), bytes, "Logo zuschneiden",
            0, 0, 1200, 480, false, 1_900_000);

    private byte[]? CropPhoto(byte[] bytes)
        => CropWindow.Run(Window.GetWindow(this), bytes, "Header zuschneiden",
            8, 2400, 0, 0, true, 0);

    /// <summary>
    /// Base64 grows the payload by about a third; for example, 1,500,000 bytes become a
    /// 2,000,000-character string. On failure the method returns before the reload and the success
    /// message.
    /// </summary>
    private async Task SaveLogoAsync(byte[] data)
    {
        if (!await Try(() => Api.PostAsync("logo_upload",
            new { imageBase64 = Convert.ToBase64String(data) }))) return;
        await Store.LoadInfoAsync();
        Ui.Info("✓ Logo gespeichert.");
    }

    private async Task UploadLogoAsync()
    {
        // Stops silently if the dialog is cancelled or the file is too large (PickImage already
        // showed the error), and also if cropping returns null.
        var bytes = PickImage("Firmenlogo wählen");
        if (bytes == null) return;
        var cropped = CropLogo(bytes);
        if (cropped != null) await SaveLogoAsync(cropped);
    }

    private async Task RecropLogoAsync()
    {
        // Recropping starts from the image currently stored on the server, not from any local
        // file; the button is only enabled when Store.Info.Logo > 0.
        var bytes = await Api.GetLogoAsync();
        if (bytes == null) { Ui.Error("Das Logo konnte nicht geladen werden – bitte einfach neu hochladen."); return; }
        var cropped = CropLogo(bytes);
        if (cropped != null) await SaveLogoAsync(cropped);
    }

    /// <summary>
    /// Used both by the preset buttons, with fixed bodies, and by the uploads, with imageBase64
    /// bodies; okText is shown only after a successful post and reload.
    /// </summary>
    private async Task PhotoSetAsync(object body, string okText)
    {
        if (!await Try(() => Api.PostAsync("photo_set", body))) return;
        await Store.LoadInfoAsync();
        Ui.Info("✓ " + okText);
    }

    private async Task UploadPhotoAsync()
    {
        var bytes = PickImage("Foto für den Header wählen");
        if (bytes == null) return;
        var cropped = CropPhoto(bytes);
        if (cropped != null) await PhotoSetAsync(new { imageBase64 = Convert.ToBase64String(cropped) }, "Eigener Header gespeichert.");
    }

    private async Task RecropPhotoAsync()
    {
        // Same flow as RecropLogoAsync, but through GetPhotoAsync and the photo_set endpoint.
        var bytes = await Api.GetPhotoAsync();
        if (bytes == null) { Ui.Error("Das Bild konnte nicht geladen werden – bitte einfach neu hochladen."); return; }
        var cropped = CropPhoto(bytes);
        if (cropped != null) await PhotoSetAsync(new { imageBase64 = Convert.ToBase64String(cropped) }, "Neuer Ausschnitt gespeichert.");
    }

    public override async Task RefreshAsync()
    {
        // Render works from the cached Store.Info and runs at once; the user list then needs a
        // network round trip.
        Render();
        await LoadUsersAsync();
    }

    private void Render()
    {
        var d = Store.Info;
        firmName.Text = d.Company;
        trackDays.Text = d.TrackDays.ToString();
        shareMap.IsChecked = d.ShareMap;
        appLicense.Text = d.LicenseKeySetting;
        // Beta takes priority. Otherwise an active key shows, with its source in parentheses if
        // present; for example, key "AB12" with source "Portal" gives "Aktiv: AB12 (Portal)". An
        // empty key gives an empty hint.
        licHint.Text = d.Beta
            ? $"Zurzeit läuft die kostenlose Beta ({d.BetaLabel}) – die Fahrer-Apps brauchen noch keine Lizenz."
            : d.LicenseKey != "" ? $"Aktiv: {d.LicenseKey}{(d.LicenseSource != "" ? " (" + d.LicenseSource + ")" : "")}" : "";
        tokenText.Text = d.AppTokenDisplay;
        // Ownership here only gates renewBtn; rights over other users come from canManage, which
        // the users endpoint returns.
        bool owner = d.User.IsOwner;
        renewBtn.IsEnabled = owner;
        meText.Text = $"Angemeldet als {(d.User.Name != "" ? d.User.Name : d.User.Email)} "
            + $"({(owner ? "Inhaber" : "Disponent")}).";
        // The empty string maps to the standard photo and two fixed values map to own photo and
        // drawn trucks; any other value counts as a gallery pick.
        photoState.Text = "Aktuell: " + d.PhotoSrc switch
        {
            ""          => "Galravan-Standardfoto",
            "eigen"     => "eigenes Foto",
            "aus"       => "gezeichnete LKW (kein Foto)",
            _           => "Foto aus der Auswahl"
        };
        // Recropping needs a stored image, so each crop button follows its own counter being
        // positive.
        photoCropBtn.IsEnabled = d.Photo > 0;
        logoCropBtn.IsEnabled = d.Logo > 0;
        // LicenseService.Current may be null; the key then shows "–", and lic?.Used and lic?.Seats
        // interpolate as empty, leaving just the "/".
        var lic = LicenseService.Current;
        progInfo.Text = $"PelmeZa {Config.Version} · Lizenz {(lic != null ? lic.Key : "–")}"
            + (lic != null && lic.Company != "" ? " · " + lic.Company : "") + $" · PC-Plätze {lic?.Used}/{lic?.Seats}";
    }

    private async Task LoadUsersAsync()
    {
        try
        {
            // An ApiException leaves ItemsSource, canManage and the panels as they were after the
            // last successful load; other exceptions propagate to the caller.
            var d = await Api.GetAsync<UsersResult>("users");
            // Must be assigned before UpdateUserButtons, which reads it.
            canManage = d.CanManage;
            users.ItemsSource = d.Users;
            addUserPanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
            ownerOnly.Visibility = canManage ? Visibility.Collapsed : Visibility.Visible;
            UpdateUserButtons();
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// False until the first successful LoadUsersAsync, so the per-user buttons stay disabled and
    /// hidden until then.
    /// </summary>
    private bool canManage;
    /// <summary>
    /// Null when nothing is selected or the selected item is not a UserInfo.
    /// </summary>
    private UserInfo? SelUser => users.SelectedItem as UserInfo;

    private void UpdateUserButtons()
    {
        var u = SelUser;
        bool ok = canManage && u != null && !u.IsOwner; // der Zugang des Inhabers wird hier nicht geändert
        userPwBtn.IsEnabled = ok;
        userRemoveBtn.IsEnabled = ok;
        // The null-forgiving operator holds because && short-circuits: ok is true only when u is
        // non-null.
        userLinkBtn.IsEnabled = ok && u!.Status == "invited"; // nur wer sein Passwort noch nicht festgelegt hat
        // Visibility depends only on canManage, while IsEnabled above also depends on the
        // selection.
        foreach (var b in new[] { userPwBtn, userLinkBtn, userRemoveBtn })
            b.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task SaveFirmAsync()
    {
        // Trimmed input must parse as an integer from 1 to 365: " 30 " passes, while "0", "400"
        // and "abc" are rejected before any request is sent.
        if (!int.TryParse(trackDays.Text.Trim(), out int days) || days is < 1 or > 365)
        { Ui.Error("Aufbewahrungsfrist: bitte 1 bis 365 Tage."); return; }
        // An empty license key is allowed and sent as is; only the number of days is validated.
        var body = new { company = firmName.Text.Trim(), trackDays = days,
            shareMap = shareMap.IsChecked == true, licenseKey = appLicense.Text.Trim() };
        if (await Try(() => Api.PostAsync("company_settings", body)))
        {
            await Store.LoadInfoAsync();
            Ui.Info("✓ Gespeichert.");
        }
    }

    private async Task RenewTokenAsync()
    {
        if (!Ui.Confirm("Fahrer-Code wirklich erneuern? ALLE Fahrer-Apps sind danach getrennt und müssen den neuen QR-Code scannen."))
            return;
        // The reload after success makes Render show the new code in tokenText.
        if (await Try(() => Api.PostAsync("renew_token", new { })))
        {
            await Store.LoadInfoAsync();
            Ui.Info("✓ Neuer Code aktiv – bitte die Fahrer den neuen QR-Code scannen lassen (Fahrer & Fahrzeuge).");
        }
    }

    private async Task AddUserAsync()
    {
        var name = uName.Text.Trim();
        var email = uEmail.Text.Trim();
        var pw = uPw.Text.Trim();
        // Name is mandatory. The password must be empty (invitation) or at least 10 characters:
        // "abc" is rejected, "" takes the invitation path.
        if (name == "") { Ui.Error("Bitte den Namen angeben – mit dem meldet sich die Person an."); return; }
        if (pw != "" && pw.Length < 10)
        { Ui.Error("Das Passwort muss mindestens 10 Zeichen lang sein (oder leer lassen für einen Einladungslink)."); return; }
        try
        {
            // The fields are cleared only after the post succeeds, so on an ApiException the input
            // stays for another try.
            var r = await Api.PostAsync<AddUserResult>("add_user", new { name, email, password = pw });
            uName.Text = ""; uEmail.Text = ""; uPw.Text = "";
            await LoadUsersAsync();
            // Falls back to the typed name when the server returns no login. r.Active picks the
            // branch: an active account gets the typed password shared, otherwise an invitation
            // link.
            string login = r.Login != "" ? r.Login : name;
            if (r.Active) ShareAccess(login, pw, r.LoginUrl);
            else ShareInvite(login, email, r.Link, r.MailSent);
        }
        catch (ApiException ex) { Ui.Error(ex.Message); }
    }

    /// <summary>Link in die Disponenten-Seite – die Adresse der Firma, sonst die allgemeine Seite.</summary>
    private string LoginUrl => Store.Info.CompanyUrl != "" ? Store.Info.CompanyUrl : Config.WebDispoUrl;

    private void ShareAccess(string login, string pw, string loginUrl)
    {
        // A non-empty loginUrl argument wins over LoginUrl. AddUserAsync passes the server's
        // r.LoginUrl, while SetUserPwAsync passes LoginUrl directly. The password is put into the
        // text in plain form.
        var text = $"Dein Zugang zur Disponenten-Seite von {Store.Info.Company}:\n{(loginUrl != "" ? loginUrl : LoginUrl)}\n"
            + $"Name: {login}\nPasswort: {pw}\n"
            + "Auch im Windows-Programm „PelmeZa“ nutzbar. Bitte nach der ersten Anmeldung unter "
            + "Einstellungen → Mein Zugang ein eigenes Passwort festlegen.";
        Ui.Share("🔑 Zugangsdaten · " + login, "Der Zugang ist sofort aktiv. Gib die Daten an die Person weiter – das Passwort wird nur jetzt angezeigt.", text, "Dein Zugang – Galravan");
    }

    private void ShareInvite(string login, string email, string link, bool mailSent)
    {
        var text = $"Einladung zur Disponenten-Seite von {Store.Info.Company} – hier legst du dein Passwort fest (Link gilt 7 Tage):\n{link}";
        // The prefix has three cases: mail sent gives a confirmation naming the address; an
        // address given but no mail sent gives a failure note; no address gives no prefix.
        Ui.Share("✉ Einladungslink · " + login, (mailSent
            ? $"✓ Die Einladung ist per Mail an {email} unterwegs. "
            : (email != "" ? "Die Mail konnte nicht verschickt werden. " : "")) + "Gib den Link selbst weiter:", text, "Einladung – Galravan");
    }

    private async Task SetUserPwAsync()
    {
        // The pattern captures the selected user once and returns when nothing is selected.
        if (SelUser is not { } u) return;
        var pw = Ui.Prompt($"Neues Passwort für {u.Name} (mind. 10 Zeichen).\nLeer lassen = eines erzeugen:", "", false);
        // A null result from Ui.Prompt means cancel; a blank answer is replaced by a generated
        // 12-character request, otherwise the trimmed input is used.
        if (pw == null) return;
        var newPw = pw.Trim() == "" ? Ui.RandomPassword(12) : pw.Trim();
        if (await Try(() => Api.PostAsync("set_user_password", new { userId = u.Id, password = newPw })))
        {
            await LoadUsersAsync();
            // The new password is shared only after the server accepted it, with the user's name
            // as login.
            ShareAccess(u.Name, newPw, LoginUrl);
        }
    }

    private async Task InviteLinkAsync()
    {
        if (SelUser is not { } u) return;
        try
        {
            // Each call asks the server for an invitation link again and shows it, whether or not
            // a mail was sent.
            var r = await Api.PostAsync<LinkResult>("resend_invite", new { userId = u.Id });
            ShareInvite(u.Name, u.Email, r.Link, r.MailSent);
        }
        catch (ApiException ex) { Ui.Error(ex.Message); }
    }

    private async Task RemoveUserAsync()
    {
        if (SelUser is not { } u) return;
        if (!Ui.Confirm($"Zugang von {u.Name} entfernen? Die Person kann sich danach nicht mehr anmelden.")) return;
        // The list reloads only on success, which also clears the now-removed selection from the
        // grid.
        if (await Try(() => Api.PostAsync("remove_user", new { userId = u.Id }))) await LoadUsersAsync();
    }

    private async Task ChangePwAsync()
    {
        // Only the new password's length is checked here; PasswordBox contents are sent untrimmed,
        // unlike the text fields elsewhere.
        if (pwNew.Password.Length < 10)
        { Ui.Error("Das neue Passwort muss mindestens 10 Zeichen lang sein."); return; }
        if (await Try(() => Api.PostAsync("change_password",
            new { currentPassword = pwOld.Password, newPassword = pwNew.Password })))
        {
            // Both boxes are cleared only after success, so a wrong current password leaves the
            // input in place for correction.
            pwOld.Password = "";
            pwNew.Password = "";
            LoginWindow.ForgetPassword(); // nächster Start nur mit dem neuen Passwort
            Ui.Info("✓ Neues Passwort gespeichert. Beim nächsten Start bitte mit dem neuen Passwort anmelden.");
        }
    }
}

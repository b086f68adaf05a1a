/*
 * Hosts the main shell: a header banner, a navigation rail switching between cached views, and a
 * tray icon for balloon notifications. The constructor wires store and API events, and the Loaded
 * handler runs LoadAllAsync before starting two DispatcherTimers: one that polls trucks and
 * orders, and one that checks for updates. PollAsync compares fresh data with the knownPlates and
 * openIds snapshots to raise tray notices for newly connected drivers and to pass vanished orders
 * to the store. The relogin flag and timer.Stop keep polling paused while a login dialog is open
 * after a session expiry or a logout.
 */
using PelmeZa.Core;
using PelmeZa.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelmeZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// The relogin and logout handlers use this client directly, outside the store.
    /// </summary>
    readonly ApiClient api;
    public DataStore Store { get; }
    readonly Dictionary<string, IView> views = new();
    /// <summary>
    /// Every tick runs PollAsync, which reloads orders only on every second tick and places only on
    /// every twentieth.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer timer =
        new() { Interval = TimeSpan.FromSeconds(15) };
    readonly System.Windows.Threading.DispatcherTimer updateTimer =
        new() { Interval = TimeSpan.FromHours(2) };
    System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// Plates already seen. The startup load fills it, so trucks present at launch raise no "new
    /// driver" notice.
    /// </summary>
    HashSet<string> knownPlates = new();
    /// <summary>
    /// Open order ids from the previous poll, used to spot orders that have left the open list.
    /// </summary>
    HashSet<string> openIds = new();
    bool relogin;
    bool polling;
    /// <summary>
    /// Counts polls since startup and picks the slower reload intervals.
    /// </summary>
    int tick;
    ImageSource? logo;
    /// <summary>
    /// Set to -1 so that the first InfoChanged reloads the logo if the reported version is 0 or
    /// higher.
    /// </summary>
    long logoVersion = -1;
    /// <summary>
    /// Keeps the XAML banner brush so it can be restored when the photo is removed.
    /// </summary>
    Brush? defaultBanner;
    BitmapSource? photo;
    long photoVersion = -1;
    string photoSrc = "\0";

    public MainWindow(ApiClient api)
    {
        InitializeComponent();
        this.api = api;
        Store = new DataStore(api);

        // SessionExpired may be raised off the UI thread, so the relogin dialog is marshalled
        // through the dispatcher.
        api.SessionExpired += () => Dispatcher.BeginInvoke(async () => await ReloginAsync());
        Store.OrderStatusChanged += OnOrderStatusChanged;
        Store.TrucksChanged += RenderFleet;
        defaultBanner = Banner.Background;
        Store.InfoChanged += () =>
        {
            CompanyText.Text = Store.Info.Company;
            // A change in either the version or the source reloads the banner photo.
            if (Store.Info.Photo != photoVersion || Store.Info.PhotoSrc != photoSrc)
                _ = LoadPhotoAsync();
            // LoadLogoAsync ends with RenderFleet itself, so the fleet is redrawn directly only
            // when the logo is unchanged.
            if (Store.Info.Logo != logoVersion)
                _ = LoadLogoAsync();
            else
                RenderFleet();
        };

        CompanyText.Text = api.Company;
        VersionText.Text = "Version " + Config.Version + " · Updates automatisch";
        Updater.UpdateAvailable += v => Dispatcher.BeginInvoke(() =>
        {
            UpdateText.Text = "Neue Version " + v + " verfügbar";
            UpdateBanner.Visibility = Visibility.Visible;
        });
        UserText.Text = (api.Me.Name != "" ? api.Me.Name : api.Me.Email)
                        + (api.IsOwner ? " · Inhaber" : "");

        SetupTray();

        // Timers start only after the first full load, so the first poll diffs against filled
        // snapshots.
        Loaded += async (_, _) =>
        {
            await LoadAllAsync();
            Show("overview");
            timer.Tick += async (_, _) => await PollAsync();
            timer.Start();
            updateTimer.Tick += async (_, _) => await Updater.CheckAsync(this);
            updateTimer.Start();
        };
        Closed += (_, _) =>
        {
            timer.Stop();
            updateTimer.Stop();
            // The tray icon is hidden and disposed so it does not stay in the notification area
            // after the window closes.
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
        };
    }

    async Task LoadAllAsync()
    {
        try
        {
            await Store.LoadInfoAsync();
            CompanyText.Text = Store.Info.Company;
            await LoadLogoAsync();
            await LoadPhotoAsync();
            // Trucks, open orders and places are independent, so they load in parallel after the
            // info needed for the logo and photo.
            await Task.WhenAll(Store.LoadTrucksAsync(), Store.LoadOpenOrdersAsync(), Store.LoadPlacesAsync());
            knownPlates = Store.Trucks.Select(t => t.Plate).ToHashSet();
            openIds = Store.OpenOrders.Select(o => o.Id).ToHashSet();
            SyncText.Text = "Stand " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (ApiException ex) { SyncText.Text = "Fehler: " + ex.Message; }
    }

    // Alle 15 s: Fahrzeuge auf neue Anmeldungen prüfen, Aufträge alle 30 s -------
    async Task PollAsync()
    {
        // DispatcherTimer ticks run on the UI thread, but awaiting lets a new tick start while a
        // poll is still running, so overlapping polls are skipped. No poll runs during a relogin.
        if (polling || relogin) return;
        polling = true;
        try
        {
            await Store.LoadTrucksAsync();
            foreach (var t in Store.Trucks.Where(t => !knownPlates.Contains(t.Plate)))
                Notify("Neuer Fahrer verbunden",
                       t.Plate + (t.Driver != "" ? " · " + t.Driver : "") + " hat sich mit der App verbunden.");
            knownPlates = Store.Trucks.Select(t => t.Plate).ToHashSet();

            // tick is read before it is incremented, so orders reload on polls 1, 3, 5, and so on.
            // At 15 s per poll this is every 30 s.
            if (tick++ % 2 == 0)
            {
                await Store.LoadOpenOrdersAsync();
                var now = Store.OpenOrders.Select(o => o.Id).ToHashSet();
                // Ids that were open last time but are no longer in the list are passed to the
                // store to work out how they closed.
                var gone = openIds.Where(id => !now.Contains(id)).ToList();
                openIds = now;
                if (gone.Count > 0) await Store.CheckClosedAsync(gone);
            }
            // The post-increment tick reaches 20 on the 20th poll, so places reload every 20 × 15
            // s = 300 s.
            if (tick % 20 == 0) await Store.LoadPlacesAsync();   // alle 5 min

            SyncText.Text = "Stand " + DateTime.Now.ToString("HH:mm:ss");
        }
        catch (ApiException ex)
        {
            // A status of 0 is shown as offline with only the time, not as an error message.
            SyncText.Text = ex.Status == 0 ? "offline – " + DateTime.Now.ToString("HH:mm")
                                           : "Fehler: " + ex.Message;
        }
        finally { polling = false; }
    }

    void OnOrderStatusChanged(Order o, string old)
    {
        // The notice names the customer, or the city if there is none, or the reference as a last
        // fallback.
        var what = o.Customer != "" ? o.Customer : o.City != "" ? o.City : o.Reference;
        var text = $"{o.Plate}: {what} – {Fmt.StatusLabel(o.Status)}";
        // Rejected or problem statuses get the warning balloon icon and a ⚠ title.
        bool warn = o.Status is "abgelehnt" or "problem";
        Notify(warn ? "⚠ Auftrag " + Fmt.StatusLabel(o.Status) : "Auftrag " + Fmt.StatusLabel(o.Status),
               text, warn);
        Store.Remember(o.Id, o.Status);
    }

    // Tray --------------------------------------------------------------------
    void SetupTray()
    {
        try
        {
            // If the embedded icon is missing, the stock application icon is used instead.
            var stream = Application.GetResourceStream(
                         new Uri("pack://application:,,,/Assets/app.ico"))?.Stream;
            tray = new System.Windows.Forms.NotifyIcon
            {
                Text = "PelmeZa",
                Icon = stream != null ? new System.Drawing.Icon(stream)
                                      : System.Drawing.SystemIcons.Application,
                Visible = true
            };
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Öffnen", null, (_, _) => BringUp());
            menu.Items.Add("Beenden", null, (_, _) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (_, _) => BringUp();
            // Clicking a balloon brings the window up on the orders view, since most notices
            // concern orders.
            tray.BalloonTipClicked += (_, _) => { BringUp(); Show("orders"); };
        }
        catch { tray = null; }   // Tray ist optional – Fehlmeldungen nicht vor das Hauptfenster schieben
    }

    void BringUp()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    public void Notify(string title, string text, bool warn = false)
    {
        // Without a tray icon, notifications are silently dropped.
        if (tray == null) return;
        tray.ShowBalloonTip(6000, title, text,
            warn ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
    }

    async Task ReloginAsync()
    {
        // Guards against several expiry events stacking login dialogs.
        if (relogin) return;
        relogin = true;
        timer.Stop();
        // Owning the dialog keeps it in front of this window.
        var login = new LoginWindow(api, "Die Sitzung ist abgelaufen – bitte erneut anmelden.", false) { Owner = this };
        if (login.ShowDialog() == true)
        {
            relogin = false;
            await LoadAllAsync();
            // The visible view is refreshed in place, because LoadAllAsync does not touch views.
            if (Host.Content is IView v) await v.RefreshAsync();
            timer.Start();
        }
        else Close();
    }

    // Navigation ---------------------------------------------------------------
    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before Host or Store are set, so such
        // calls are ignored.
        if (sender is RadioButton rb && rb.Tag is string tag && Host != null && Store != null && IsLoaded)
            Show(tag);
    }

    public void Show(string tag)
    {
        foreach (var rb in Nav.Children.OfType<RadioButton>())
            if ((string)rb.Tag == tag && rb.IsChecked != true) { rb.IsChecked = true; return; }

        // Views are created once per tag and reused, keeping their state between visits.
        if (!views.TryGetValue(tag, out var view))
        {
            view = tag switch
            {
                "live"     => new LiveView(Store),
                "orders"   => new OrdersView(Store),
                "drivers"  => new DriversView(Store),
                "trips"    => new TripsView(Store),
                "docs"     => new DocsView(Store),
                "places"   => new PlacesView(Store),
                "settings" => new SettingsView(Store),
                _          => new OverviewView(Store)
            };
            views[tag] = view;
        }
        Host.Content = view;
        _ = view.RefreshAsync();
    }

    async Task LoadLogoAsync()
    {
        // The version is recorded before awaiting, so InfoChanged during the download does not
        // start a second load.
        logoVersion = Store.Info.Logo;
        logo = Store.Info.Logo > 0 ? FleetBanner.LoadLogo(await api.GetLogoAsync()) : null;
        LogoImage.Source = logo;
        LogoBox.Visibility = logo != null ? Visibility.Visible : Visibility.Collapsed;
        RenderFleet();
    }

    void RenderFleet()
    {
        if (FleetBox == null) return;
        double s = 44.0 / 68.0;
        // Width taken by the fixed header parts: 248 px, plus 230 px when a logo is shown, plus
        // the company text capped at 420 px, plus a 40 px margin.
        double fixedW = 248 + (logo != null ? 230 : 0) + Math.Min(420, CompanyText.ActualWidth) + 40;
        // Each truck slot is 300 px scaled by 44/68, about 194 px. With a logo, 300 px of company
        // text and a 1600 px window, fixedW is 818 and (1600 − 818) / 194.1 = 4.03, which gives 4
        // trucks (limit 0 to 5).
        int n = (int)Math.Clamp(Math.Floor((ActualWidth - fixedW) / (300 * s)), 0, 5);
        FleetBox.Child = FleetBanner.Build(Store.Trucks, Store.Info.Company, logo, n);
    }

    // Banner auffüllen: Überhang nur oben/unten beschneiden, nicht seitlich
    void Banner_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // ApplyBannerHeight changes only the height, so ignoring height-only changes keeps it from
        // retriggering itself.
        if (e.WidthChanged)
        {
            ApplyBannerHeight();
            RenderFleet();
        }
    }

    async Task LoadPhotoAsync()
    {
        photoVersion = Store.Info.Photo;
        photoSrc = Store.Info.PhotoSrc;
        // A photo version of 0 or less means no photo, and the default banner with the fleet is
        // restored.
        photo = Store.Info.Photo > 0 ? CropWindow.Load(await api.GetPhotoAsync()) : null;
        if (photo != null)
        {
            Banner.Background = new ImageBrush(photo)
            {
                Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center
            };
            BannerShade.Visibility = Visibility.Visible;
            // The photo replaces the fleet strip, and the shade is shown over it.
            FleetBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            Banner.Background = defaultBanner;
            BannerShade.Visibility = Visibility.Collapsed;
            FleetBox.Visibility = Visibility.Visible;
        }
        ApplyBannerHeight();
    }

    void ApplyBannerHeight()
    {
        double w = Banner.ActualWidth > 0 ? Banner.ActualWidth : ActualWidth;
        // A photo banner is one eighth of the width, clamped to 112–240 px. For example, 1280 px
        // gives 160, 800 px gives 112 and 2400 px gives 240. Without a photo it stays at 112.
        Banner.Height = photo != null && w > 0 ? Math.Clamp(Math.Round(w / 8), 112, 240) : 112;
    }

    // Header-Buttons: verstecktes Update + zweistufiges Abmelden ----------------
    async void Update_Click(object sender, RoutedEventArgs e)
    {
        await Updater.CheckAsync(this, interactive: true);
    }

    async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        await Updater.CheckAsync(this, interactive: true);
    }

    void Feedback_Click(object sender, RoutedEventArgs e)
    {
        Ui.OpenUrl("https://portal.example/feedback.php?app=desktop");
    }

    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Confirm("Abmelden? Das gemerkte Passwort auf diesem PC wird gelöscht.")) return;
        // Polling stops before the session ends, so no request runs without a session.
        timer.Stop();
        await api.LogoutAsync();
        LoginWindow.ForgetPassword();
        Hide();
        var login = new LoginWindow(api, "", false);
        if (login.ShowDialog() == true)
        {
            // Cached views are dropped so that the next user gets freshly built views.
            views.Clear();
            Host.Content = null;
            UserText.Text = (api.Me.Name != "" ? api.Me.Name : api.Me.Email) + (api.IsOwner ? " · Inhaber" : "");
            Show();
            await LoadAllAsync();
            Show("overview");
            timer.Start();
        }
        else Close();
    }
}

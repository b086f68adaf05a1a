/*
 * Builds an orders page with a grid, server-side filters (open only, status, plate), a local text
 * search and actions on the selected order. Filter changes and the store's OrdersChanged event
 * call LoadAsync, which requests "list_orders" with a query string and hands the result to Render.
 * Render filters that list by the search text, restores the previous selection by Id and refreshes
 * which buttons are enabled. Resend and cancel post to the API, pass the expected status to
 * Store.Remember and reload. TrackLink opens a modal dialog for the customer tracking link and
 * reloads once it closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using PelmeZa.Core;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;

namespace PelmeZa.Views;

public sealed class OrdersView : ViewBase
{
    readonly DataGrid grid = new();
    /// <summary>
    /// Starts checked, so the first load requests only open orders.
    /// </summary>
    readonly CheckBox openOnly = new() { Content = "nur offene", IsChecked = true, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly ComboBox status = new() { Width = 150, Margin = new Thickness(0, 0, 16, 0) };
    /// <summary>
    /// Editable so a plate can be typed freely; LoadAsync reads Text rather than SelectedItem.
    /// </summary>
    readonly ComboBox plate = new() { Width = 160, IsEditable = true, Margin = new Thickness(0, 0, 16, 0) };
    readonly TextBox search = new() { Width = 200, ToolTip = "Suche in Kunde, Ort, Referenz" };
    readonly TextBlock count = new() { Style = Ui.St("DimText"), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Last list returned by the server; Render filters it locally without a new request.
    /// </summary>
    List<Order> all = new();
    /// <summary>
    /// Set while a load is running so a second load is not started alongside it.
    /// </summary>
    bool loading;
    /// <summary>
    /// Set when a load is requested during another one; LoadAsync checks it after finishing.
    /// </summary>
    bool reload;
    readonly WrapPanel actions;
    readonly Button editBtn;
    readonly Button histBtn;
    readonly Button linkBtn;
    readonly Button imgBtn;
    readonly Button resendBtn;
    readonly Button cancelBtn;

    public OrdersView(DataStore store) : base(store)
    {
        // The empty Tag on this first entry is what LoadAsync treats as no status filter.
        status.Items.Add(new ComboBoxItem { Content = "alle Status", Tag = "" });
        foreach (var s in Fmt.Status) status.Items.Add(new ComboBoxItem { Content = s.Value, Tag = s.Key });
        status.SelectedIndex = 0;

        grid.Columns.Add(BadgeCol("Status", nameof(Order.StatusLabel), nameof(Order.StatusColor), 120));
        grid.Columns.Add(Col("LKW", nameof(Order.Plate), 120));
        grid.Columns.Add(Col("Art", nameof(Order.TypeLabel), 95));
        grid.Columns.Add(Col("Kunde / Ziel", nameof(Order.TargetText), double.NaN, star: true));
        grid.Columns.Add(Col("Zeitfenster", nameof(Order.TimeText), 110));
        grid.Columns.Add(Col("📎", nameof(Order.ImageText), 40));
        grid.Columns.Add(Col("Angelegt", nameof(Order.CreatedText), 135));
        grid.Columns.Add(Col("Geändert", nameof(Order.UpdatedText), 135));
        // Double-click runs the same edit path as the Bearbeiten button.
        grid.MouseDoubleClick += async (s, e) => await Edit();
        grid.SelectionChanged += (s, e) => UpdateButtons();

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The list is reloaded only when CreateAsync returns true.
        var newBtn = Btn("➕ Neuer Auftrag", async (s, e) => { if (await OrderDialog.CreateAsync(Store, "")) await LoadAsync(); });
        DockPanel.SetDock(newBtn, Dock.Right);
        head.Children.Add(newBtn);
        head.Children.Add(H1("Aufträge"));

        var filter = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        filter.Children.Add(openOnly);
        filter.Children.Add(new TextBlock { Text = "Status:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        filter.Children.Add(status);
        filter.Children.Add(new TextBlock { Text = "Fahrer:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        filter.Children.Add(plate);
        filter.Children.Add(new TextBlock { Text = "Suche:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        filter.Children.Add(search);
        filter.Children.Add(new System.Windows.Controls.Border { Width = 16 });
        filter.Children.Add(count);

        openOnly.Checked += async (s, e) => await LoadAsync();
        openOnly.Unchecked += async (s, e) => await LoadAsync();
        status.SelectionChanged += async (s, e) => await LoadAsync();
        // LostFocus covers plate text typed by hand.
        plate.LostFocus += async (s, e) => await LoadAsync();
        // The short delay lets the editable box take the newly selected value into Text before
        // LoadAsync reads it.
        plate.SelectionChanged += async (s, e) => { await Task.Delay(50); await LoadAsync(); };
        // The search needs no server call; it only re-filters the already loaded list.
        search.TextChanged += (s, e) => Render();

        actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(editBtn = Btn("Bearbeiten", async (s, e) => await Edit(), "Sec"));
        actions.Children.Add(histBtn = Btn("Verlauf", async (s, e) => await History(), "Sec"));
        actions.Children.Add(linkBtn = Btn("🔗 Kunden-Link", async (s, e) => await TrackLink(), "Sec"));
        actions.Children.Add(imgBtn = Btn("🖼 Bild", async (s, e) => { var o = Sel; if (o != null) await ImageWindow.OpenAsync(Store, o); }, "Sec"));
        actions.Children.Add(resendBtn = Btn("Erneut an die App", async (s, e) => await Resend(), "Sec"));
        actions.Children.Add(cancelBtn = Btn("Stornieren", async (s, e) => await Cancel(), "Danger"));

        var body = new DockPanel();
        DockPanel.SetDock(filter, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        body.Children.Add(filter);
        body.Children.Add(actions);
        body.Children.Add(grid);
        var page = new DockPanel { Margin = new Thickness(26, 22, 26, 22) };
        DockPanel.SetDock(head, Dock.Top);
        page.Children.Add(head);
        page.Children.Add(new System.Windows.Controls.Border { Style = Ui.St("Card"), Child = body, Margin = new Thickness(0) });
        Content = page;
        // Nothing is selected yet, so every action button starts disabled.
        UpdateButtons();
        // Reloads only while the page is visible; an event arriving during a load is ignored here
        // and does not set reload.
        Store.OrdersChanged += async () => { if (IsVisible && !loading) await LoadAsync(); };
    }

    Order? Sel => grid.SelectedItem as Order;

    void UpdateButtons()
    {
        var o = Sel;
        // These three only need some order selected.
        foreach (var b in new[] { editBtn, histBtn, linkBtn }) b.IsEnabled = o != null;
        imgBtn.IsEnabled = o?.HasImage == true;
        // Resend is blocked only for "storniert"; cancel requires IsOpen.
        resendBtn.IsEnabled = o != null && o.Status != "storniert";
        cancelBtn.IsEnabled = o != null && o.IsOpen;
    }

    public override async Task RefreshAsync()
    {
        // Clearing Items also clears the editable text, so it is saved first and restored
        // afterwards; the empty first item lets the user pick no plate filter.
        var keep = plate.Text;
        plate.Items.Clear();
        plate.Items.Add("");
        foreach (var p in Store.Plates) plate.Items.Add(p);
        plate.Text = keep;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        if (loading) { reload = true; return; } // Filter während des Ladens geändert → danach neu laden
        loading = true;
        try
        {
            // Each parameter starts with "&" so it can follow the action in the request; open
            // checked plus plate " AB 12 " gives "&open=1&plate=AB%2012".
            var qs = "";
            if (openOnly.IsChecked == true) qs += "&open=1";
            if ((status.SelectedItem as ComboBoxItem)?.Tag is string t && t != "") qs += "&status=" + Uri.EscapeDataString(t);
            if (plate.Text.Trim() != "") qs += "&plate=" + Uri.EscapeDataString(plate.Text.Trim());
            var r = await Api.GetAsync<OrdersResult>("list_orders", qs);
            // On ApiException this line is skipped, so all keeps the previous list and the count
            // label shows the error message instead.
            all = r.Orders;
            Render();
        }
        catch (ApiException ex) { count.Text = ex.Message; }
        finally { loading = false; }
        // Runs after finally has cleared loading; several filter changes during one load collapse
        // into this single follow-up load.
        if (reload) { reload = false; await LoadAsync(); }
    }

    void Render()
    {
        // The new list holds new Order objects after a load, so the selection is found again by Id
        // rather than by reference.
        var keep = Sel?.Id ?? "";
        var s = search.Text.Trim().ToLowerInvariant();
        // Fields are joined with spaces and compared lowercased as a substring, so "müller"
        // matches a customer "Bäckerei Müller".
        var shown = s == "" ? all : all.Where(o =>
            (o.Customer + " " + o.City + " " + o.Zip + " " + o.Street + " " + o.Reference + " " + o.Plate + " " + o.Goods)
            .ToLowerInvariant().Contains(s)).ToList();
        grid.ItemsSource = shown;
        // Counts the rows shown after the search, not the rows loaded.
        count.Text = $"{shown.Count} Aufträge";
        var selected = shown.FirstOrDefault(o => o.Id == keep);
        if (selected != null) grid.SelectedItem = selected;
        UpdateButtons();
    }

    async Task Edit() { var o = Sel; if (o != null && await OrderDialog.EditAsync(Store, o)) await LoadAsync(); }

    async Task History()
    {
        var o = Sel; if (o == null) return;
        await Try(async () =>
        {
            var r = await Api.GetAsync<EventsResult>("order_events", "&id=" + Uri.EscapeDataString(o.Id));
            // An empty event list shows a placeholder instead of an empty message.
            var txt = r.Events.Count == 0 ? "Noch kein Verlauf." : string.Join("\n", r.Events.Select(e => e.Text));
            Ui.Info($"Verlauf – {o.Plate}: {o.TargetText}\n\n{txt}");
        });
    }

    async Task Resend()
    {
        var o = Sel; if (o == null) return;
        if (!Ui.Confirm("Auftrag erneut an die App von " + o.Plate + " schicken? Der Status springt zurück auf „Neu“.")) return;
        // Store and list are updated only when Try returns true for the post.
        if (await Try(() => Api.PostAsync("resend_order", new { id = o.Id })))
        {
            Store.Remember(o.Id, "neu");
            await LoadAsync();
        }
    }

    async Task Cancel()
    {
        var o = Sel; if (o == null) return;
        if (!Ui.Confirm($"Auftrag für {o.Plate} ({o.TargetText}) stornieren? Der Fahrer sieht ihn dann als storniert.")) return;
        if (await Try(() => Api.PostAsync("cancel_order", new { id = o.Id })))
        {
            // Cancel also reloads the store's open orders afterwards, which resend does not.
            Store.Remember(o.Id, "storniert");
            await LoadAsync();
            await Store.LoadOpenOrdersAsync();
        }
    }

    /// <summary>
    /// Link für die Kundenansicht (WhatsApp/E-Mail). Der Link gilt 72 Stunden und endet früher,
    /// sobald der LKW angekommen ist.
    /// </summary>
    async Task TrackLink()
    {
        var o = Sel; if (o == null) return;
        // Falls back to the plate when the customer name is empty.
        var w = Ui.NewDialog("Kunden-Link · " + (o.Customer != "" ? o.Customer : o.Plate), 600);
        var p = new StackPanel { Margin = new Thickness(22) };
        p.Children.Add(H2("🔗 Kunden-Link"));
        p.Children.Add(Dim("Der Empfänger sieht damit, wie weit der LKW noch weg ist und wann er voraussichtlich ankommt – ohne Fahrername und Kennzeichen. Sobald der LKW angekommen ist, wird der Link ungültig."));
        // A valid link shows its expiry; otherwise TrackReason picks the message, and any other or
        // empty reason is treated as no link created yet.
        var state = o.TrackValid
            ? "✓ gültig bis " + Fmt.Time(o.TrackUntil)
            : "✗ " + (o.TrackReason switch
            {
                "arrived" => "nicht mehr gültig – der Auftrag ist angekommen bzw. erledigt",
                "cancelled" => "nicht mehr gültig – der Auftrag wurde abgelehnt oder storniert",
                "expired" => "abgelaufen (Links gelten 72 Stunden) – bei Bedarf einen neuen erzeugen",
                _ => "noch kein Link – bitte erzeugen",
            });
        p.Children.Add(new TextBlock { Text = state, Margin = new Thickness(0, 0, 0, 8), Foreground = Ui.Res(o.TrackValid ? "Ok" : "Bad") });
        TextBox box = new() { Text = o.TrackUrl, IsReadOnly = true };
        p.Children.Add(box);
        // Message prefix for WhatsApp; the reference is added only when non-empty, and the URL is
        // appended when the button is pressed.
        var text = "Guten Tag, hier sehen Sie live, wann der LKW von " + Store.Info.Company +
                   " bei Ihnen ankommt" + (o.Reference != "" ? " (Auftrag " + o.Reference + ")" : "") + ": ";
        // Clipboard errors are swallowed so a failed copy does not break the dialog.
        var copy = Btn("Kopieren", (s, e) => { try { System.Windows.Clipboard.SetText(o.TrackUrl); } catch { } });
        var wa = Btn("WhatsApp", (s, e) => Ui.OpenUrl("https://wa.me/?text=" + Uri.EscapeDataString(text + o.TrackUrl)), "Sec");
        var mail = Btn("✉ Per E-Mail senden", async (s, e) =>
        {
            // Prefilled with the order's stored recipient; blank input cancels the send.
            var to = Ui.Prompt("E-Mail-Adresse des Empfängers:", o.RecipientEmail);
            if (string.IsNullOrWhiteSpace(to)) return;
            // The trimmed address is posted, and MailSent decides which message is shown.
            await Try(async () => { var r = await Api.PostAsync<LinkResult>("send_track_link", new { id = o.Id, email = to.Trim() }); Ui.Info(r.MailSent ? "✓ Link an " + to.Trim() + " verschickt." : "Die Mail konnte nicht verschickt werden."); });
        }, "Sec");
        var open = Btn("Kundenansicht öffnen", (s, e) => Ui.OpenUrl(o.TrackUrl), "Sec");
        // Sharing needs both a valid link and a non-empty URL.
        foreach (var b in new[] { copy, wa, mail, open }) b.IsEnabled = o.TrackValid && o.TrackUrl != "";
        p.Children.Add(Ui.Row(new Thickness(0, 10, 0, 0), copy, wa, mail, open));
        var newLink = Btn("Neuen Link erzeugen", async (s, e) =>
        {
            if (!Ui.Confirm("Neuen Link erzeugen? Der bisherige Link funktioniert dann sofort nicht mehr.")) return;
            await Try(async () =>
            {
                var r = await Api.PostAsync<LinkResult>("renew_track_link", new { id = o.Id });
                // The Order is updated in place so this dialog works with the new link at once;
                // TrackReason is left unchanged.
                box.Text = r.TrackUrl; o.TrackUrl = r.TrackUrl; o.TrackValid = true; o.TrackUntil = r.TrackUntil;
                foreach (var b in new[] { copy, wa, mail, open }) b.IsEnabled = true;
            });
        }, "Danger");
        // IsCancel lets Escape close the dialog.
        var close = Btn("Schließen", (s, e) => w.Close(), "Sec"); close.IsCancel = true;
        p.Children.Add(Ui.Row(new Thickness(0, 16, 0, 0), newLink, close));
        w.Content = p;
        w.ShowDialog();
        // ShowDialog blocks until the dialog closes, so the reload picks up any link renewed
        // inside it.
        await LoadAsync();
    }
}

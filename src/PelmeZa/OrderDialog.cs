/*
 * Collects a driver order (plate, order type, address, time window, goods, contact, note, optional
 * photo and map point) in a modal WPF window and posts it to the store's API as a new or changed
 * order. CreateAsync and EditAsync build the dialog, show it modally and reload open orders and
 * trucks only if SaveAsync set Saved. The constructor fills the combo boxes, then calls Build to
 * lay out the controls and wire their events, then Fill when editing, then UpdatePickInfo. The
 * file dialog, drag and drop and Ctrl+V all end in TakeImage, which stores only a path; Body reads
 * and encodes the file at save time. The lat/lon pair is shared by the place list, map clicks, the
 * remove button, Body and OpenWhatsApp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelmeZa.Core;

namespace PelmeZa
{
    // ----------------------------------------------------------------------
    // Auftrag an Fahrer senden: Lieferschein-Foto, Zieladresse oder Kartenpunkt
    // ----------------------------------------------------------------------
    public sealed class OrderDialog : Window
    {
        /// <summary>
        /// The extension check ignores case, and only these four extensions count as images,
        /// matching the open-file filter and the label text.
        /// </summary>
        static bool IsImageFile(string f)
        {
            var ext = Path.GetExtension(f).ToLowerInvariant();
            return ext is ".jpg" or ".jpeg" or ".png" or ".webp";
        }

        /// <summary>Erstes Bild aus einer Drag&Drop-Ablage (Datei aus dem Explorer o. ä.).</summary>
        static string? DroppedImage(IDataObject data)
        {
            // Returns null when the drag carries no file list, for example plain text, so
            // PreviewDragOver shows the no-drop cursor.
            if (!data.GetDataPresent(DataFormats.FileDrop)) return null;
            // Among several dropped files the first one with an image extension wins. The result
            // is null if none match or the data is not a string array.
            return (data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault(IsImageFile);
        }

        /// <summary>Merkt ein Bild – per Datei oder Bytes (Clipboard & Drop landen als Datei).</summary>
        void TakeImage(string file, string? label = null)
        {
            // The limit is 6 * 1024 * 1024 = 6,291,456 bytes. A larger file only shows an error
            // and leaves any image chosen earlier in place.
            if (new FileInfo(file).Length > 6 * 1024 * 1024) { Ui.Error("Das Bild ist größer als 6 MB."); return; }
            // Only the path is kept and the bytes are read later in Body, so the file must still
            // be readable at save time; otherwise SaveAsync shows the IOException text.
            imagePath = file;
            imageInfo.Text = "📎 " + (label ?? Path.GetFileName(file)) + " – wird beim Speichern hochgeladen";
            // Switches the drop-zone frame to the Ok brush as confirmation, but only once Build
            // has assigned dropBorder.
            if (dropBorder != null) dropBorder.BorderBrush = (Brush)FindResource("Ok");
        }
        Border? dropBorder;

        readonly DataStore store;
        /// <summary>
        /// Null for a new order, otherwise the order being edited. It selects create_order or
        /// update_order and turns off the destination check in SaveAsync.
        /// </summary>
        readonly Order? existing;
        /// <summary>
        /// Editable so that a plate missing from store.Plates can be typed; Text, not SelectedItem,
        /// is what gets sent.
        /// </summary>
        readonly ComboBox plate = new() { IsEditable = true };
        /// <summary>
        /// Each item keeps the API value in Tag; Content is display text only.
        /// </summary>
        readonly ComboBox type = new();
        readonly TextBox reference = new(), customer = new(), street = new(), zip = new(),
                         city = new(), country = new() { Text = "DE", MaxLength = 2, CharacterCasing = System.Windows.Controls.CharacterCasing.Upper },
                         timeFrom = new(), timeTo = new(), goods = new(), contact = new(),
                         recipient = new(), waNumber = new(),
                         note = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60,
                                        VerticalContentAlignment = System.Windows.VerticalAlignment.Top };
        readonly ComboBox placePick = new();
        readonly TextBlock pickInfo = new() { Style = Ui.St("DimText"), Margin = new Thickness(0, 6, 0, 0) },
                           imageInfo = new() { Style = Ui.St("DimText"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) },
                           msg = new() { Foreground = Ui.Res("Bad"), Margin = new Thickness(0, 8, 0, 0) };
        readonly Views.MapView map = new() { Height = 260 };
        /// <summary>
        /// The chosen destination point, where null means no point. It is set by a saved place, a
        /// map click or Fill, and cleared by the remove button.
        /// </summary>
        double? lat, lon;
        /// <summary>
        /// Path of a newly chosen image. While it is null, Body adds no image key.
        /// </summary>
        string? imagePath;
        /// <summary>
        /// Becomes true only after the API call in SaveAsync returns; the static helpers read it
        /// after ShowDialog.
        /// </summary>
        public bool Saved { get; private set; }

        public static async Task<bool> CreateAsync(DataStore store, string plateValue = "")
        {
            var d = new OrderDialog(store, null);
            // An empty plateValue leaves the editable plate box blank.
            if (plateValue != "") d.plate.Text = plateValue;
            // ShowDialog blocks until Close, so Saved is final by the next line.
            d.ShowDialog();                                          // Modal
            if (d.Saved) await Reload(store);
            return d.Saved;
        }
        public static async Task<bool> EditAsync(DataStore store, Order o)
        {
            var d = new OrderDialog(store, o);
            d.ShowDialog();
            if (d.Saved) await Reload(store);
            return d.Saved;
        }
        static async Task Reload(DataStore store)
        {
            // The truck list is loaded after the open orders, and is skipped if the first load
            // throws. An ApiException from either load is swallowed, so a failed refresh does not
            // change the true result of a saved order.
            try { await store.LoadOpenOrdersAsync(); await store.LoadTrucksAsync(); } catch (ApiException) { }
        }

        OrderDialog(DataStore store, Order? o)
        {
            this.store = store;
            existing = o;
            Title = o == null ? "Auftrag an Fahrer senden" : "Auftrag bearbeiten";
            // The window centres on the application's main window; Icon is copied through
            // Owner?.Icon, which stays null if there is no owner.
            Width = 900; Height = 860; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner; Owner = Application.Current.MainWindow;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
            Background = Ui.Res("Bg"); Icon = Owner?.Icon;

            foreach (var p in store.Plates) plate.Items.Add(p);
            type.Items.Add(new ComboBoxItem { Content = "Zustellung", Tag = "zustellung" });
            type.Items.Add(new ComboBoxItem { Content = "Abholung", Tag = "abholung" });
            // Delivery is the default; Fill may switch the type to index 1.
            type.SelectedIndex = 0;
            timeFrom.ToolTip = "z. B. 08:00"; timeTo.ToolTip = "z. B. 12:00";
            goods.ToolTip = "z. B. 24 Coils, 25 t"; contact.ToolTip = "Name, Telefon";
            waNumber.ToolTip = "z. B. 491701234567 (nur für „Zusätzlich per WhatsApp“, wird nicht gespeichert)";
            recipient.ToolTip = "lager@kunde.de – bekommt den Kunden-Link automatisch, sobald der Fahrer losfährt";
            // Build wires the MapReady handler, which reads lat/lon when it fires, so a point that
            // Fill sets afterwards is still drawn once the map is ready.
            Build();
            if (o != null) Fill(o);
            // Sets the point text for the start state: either the edited order's coordinates or
            // the hint that the address will be used.
            UpdatePickInfo();
        }

        void Build()
        {
            var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 16) };
            panel.Children.Add(new TextBlock { Text = Title, Style = Ui.St("H1") });
            panel.Children.Add(new TextBlock
            {
                Style = Ui.St("DimText"), Margin = new Thickness(0, 0, 0, 8),
                Text = "1. Fahrer/Kennzeichen wählen  2. Ziel angeben (Adresse, Kartenpunkt oder gespeicherte Ladestelle)  " +
                       "3. optional Lieferschein-Foto, Zeitfenster und Hinweis  4. senden. Der Auftrag erscheint automatisch in der Galravan-App des Fahrers."
            });

            // Fourteen fields at four per row give three full rows plus two cells of a fourth row.
            var grid = new UniformGrid4();
            grid.Add("Kennzeichen / Fahrer *", plate);
            grid.Add("Art", type);
            grid.Add("Referenz / Sendungsnr.", reference);
            grid.Add("Kunde", customer);
            grid.Add("Straße + Nr.", street);
            grid.Add("PLZ", zip);
            grid.Add("Ort", city);
            grid.Add("Land", country);
            grid.Add("Zeitfenster ab", timeFrom);
            grid.Add("Zeitfenster bis", timeTo);
            grid.Add("Ware", goods);
            grid.Add("Kontakt", contact);
            grid.Add("E-Mail des Empfängers (optional)", recipient);
            grid.Add("WhatsApp-Nummer des Fahrers (optional)", waNumber);
            panel.Children.Add(grid.Panel);

            panel.Children.Add(new TextBlock { Text = "Hinweis für den Fahrer", Style = Ui.St("Label") });
            panel.Children.Add(note);

            panel.Children.Add(new TextBlock { Text = "Lieferschein / Frachtbrief als Foto (JPG, PNG oder WebP, max. 6 MB) – die App zeigt das Bild und liest die Adresse per Texterkennung daraus", Style = Ui.St("Label") });
            var imgBtn = new Button { Content = "Bild wählen …", Style = Ui.St("SmallSec") };
            imgBtn.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Bilder (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                    Title = "Lieferschein-Foto wählen"
                };
                // Cancelling the file dialog leaves the current image unchanged.
                if (dlg.ShowDialog(this) == true) TakeImage(dlg.FileName);
            };

            // Drag & Drop bzw. Strg+V: Bild einfach ins Fenster ziehen oder kopieren
            var dropZone = new Border
            {
                BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 2, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                Child = new StackPanel { Children = {
                    new TextBlock { Text = "📎 Bild einfach hierher ziehen oder mit Strg+V einfügen", Style = Ui.St("DimText"), Margin = new Thickness(0, 0, 0, 6) },
                    Ui.Row(new Thickness(0), imgBtn, imageInfo) }}
            };
            // Kept as a field so TakeImage can recolour the frame; the handlers below use the
            // captured dropZone directly.
            dropBorder = dropZone;
            panel.Children.Add(dropZone);
            // Drops are accepted over the whole window. The Preview events see drags over child
            // text boxes before those boxes handle them.
            AllowDrop = true;
            PreviewDragOver += (_, e) =>
            {
                // The frame highlights only when at least one dragged file has an image extension.
                var ok = DroppedImage(e.Data) != null;
                e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
                dropZone.BorderBrush = ok ? (Brush)FindResource("Brand") : (Brush)FindResource("Line");
                // Marking the event handled keeps text boxes under the pointer from replacing the
                // effect with their own text-drop handling.
                e.Handled = true;
            };
            PreviewDragLeave += (_, _) => dropZone.BorderBrush = (Brush)FindResource("Line");
            PreviewDrop += (_, e) =>
            {
                // The highlight is reset first, so it clears even when the drop contains no image.
                dropZone.BorderBrush = (Brush)FindResource("Line");
                var f = DroppedImage(e.Data);
                // The event is left unhandled when no image is found, so a text drop into a text
                // box still works.
                if (f != null) { TakeImage(f); e.Handled = true; }
            };
            PreviewKeyDown += (_, e) =>
            {
                // Only Ctrl+V is handled; any other key, or V without Ctrl, passes through.
                if (e.Key != System.Windows.Input.Key.V || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
                // Inside a text box the normal paste wins unless the clipboard holds an image and
                // no text. Copied text, copied files, or an image that also offers text are pasted
                // into the box as usual.
                if (e.OriginalSource is TextBox && (!Clipboard.ContainsImage() || Clipboard.ContainsText())) return;
                // Files copied in a file manager are checked first, and only the first image file
                // among them is taken.
                if (Clipboard.ContainsFileDropList())
                {
                    var f = Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(IsImageFile);
                    if (f != null) { TakeImage(f); e.Handled = true; }
                }
                else if (Clipboard.ContainsImage())
                {
                    var src = Clipboard.GetImage();
                    if (src == null) return;
                    // A clipboard bitmap has no file, so it is saved as a PNG in the temp folder.
                    // The name uses hour, minute and second, so a second paste within the same
                    // second writes to the same path.
                    var tmp = Path.Combine(Path.GetTempPath(), "galravan-eingefuegt-" + DateTime.Now.ToString("HHmmss") + ".png");
                    // The using block closes the stream before TakeImage reads the file length.
                    using (var fs = File.Create(tmp))
                    {
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
                        enc.Save(fs);
                    }
                    // The label replaces the temp file name in the info text.
                    TakeImage(tmp, "Bild aus der Zwischenablage");
                    e.Handled = true;
                }
            };

            panel.Children.Add(new TextBlock { Text = "Genauer Lade-/Entladepunkt (z. B. Tor oder Halle in einem großen Werk) – auf die Karte klicken oder Ladestelle wählen:", Style = Ui.St("Label") });
            // Index 0 is a placeholder with a null Tag, which the SelectionChanged handler
            // ignores.
            placePick.Items.Add(new ComboBoxItem { Content = "– gespeicherte Ladestelle wählen –", Tag = null });
            foreach (var p in store.Places)
                placePick.Items.Add(new ComboBoxItem { Content = p.KindLabel.Split(' ')[0] + " " + p.Title, Tag = p });
            placePick.SelectedIndex = 0;
            placePick.SelectionChanged += (_, _) =>
            {
                if (placePick.SelectedItem is ComboBoxItem it && it.Tag is Place pl)
                {
                    // The saved place's coordinates replace any earlier map click.
                    lat = pl.Lat; lon = pl.Lon;
                    map.SetPick(lat, lon, true);
                    // Customer and note are filled only when they are empty, so typed text is
                    // kept. The customer name is Werk if set, otherwise Name.
                    if (customer.Text == "") customer.Text = pl.Werk != "" ? pl.Werk : pl.Name;
                    if (note.Text == "" && pl.Note != "") note.Text = pl.Name + " – " + pl.Note;
                    UpdatePickInfo();
                }
            };
            panel.Children.Add(placePick);
            panel.Children.Add(new Border { BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 8, 0, 0), Child = map });
            // Pick mode, the saved places and any preset point are applied only once the map
            // reports ready, which covers a point set by Fill or chosen before then.
            map.MapReady += () => { map.SetPickMode(true); map.SetPlaces(store.Places); if (lat.HasValue) map.SetPick(lat, lon, true); };
            // A map click replaces the point but leaves the place list on its current entry.
            map.Picked += (a, b) => { lat = a; lon = b; UpdatePickInfo(); };
            var removePick = new Button { Content = "Punkt entfernen", Style = Ui.St("SmallSec"), Margin = new Thickness(0, 6, 0, 0) };
            // Clears the point and the marker and resets the place list. The reset fires
            // SelectionChanged, which ignores the placeholder.
            removePick.Click += (_, _) => { lat = lon = null; map.SetPick(null, null, false); placePick.SelectedIndex = 0; UpdatePickInfo(); };
            panel.Children.Add(Ui.Row(new Thickness(0), removePick, pickInfo));

            panel.Children.Add(new TextBlock
            {
                Style = Ui.St("DimText"), Margin = new Thickness(0, 10, 0, 0),
                Text = "🔗 Zu jedem Auftrag gibt es automatisch einen Kunden-Link: Der Empfänger sieht live, wie weit " +
                       "der LKW noch weg ist. Mit E-Mail-Adresse geht der Link von selbst raus, sobald der Fahrer losfährt."
            });
            panel.Children.Add(msg);

            var send = new Button { Content = existing == null ? "An die Galravan-App senden" : "Änderungen speichern", IsDefault = true };
            // The button stays disabled while SaveAsync runs, so a double click cannot post twice.
            send.Click += async (_, _) => { send.IsEnabled = false; await SaveAsync(); send.IsEnabled = true; };
            var whatsApp = new Button { Content = "Zusätzlich per WhatsApp", Style = Ui.St("Sec") };
            // Works without saving or checking anything; it only uses the current field texts.
            whatsApp.Click += (_, _) => OpenWhatsApp();
            var cancel = new Button { Content = "Abbrechen", Style = Ui.St("Sec"), IsCancel = true };
            cancel.Click += (_, _) => Close();

            var buttons = Ui.Row(new Thickness(22, 10, 22, 14), send, whatsApp, cancel);
            var root = new DockPanel();
            // The buttons are docked first so they stay visible at the bottom while the form
            // scrolls in the remaining space.
            DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(buttons);
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>Kleiner Hilfsbehälter: vier Felder pro Zeile.</summary>
        sealed class UniformGrid4
        {
            /// <summary>
            /// UniformGrid gives every cell the same width and height.
            /// </summary>
            public readonly System.Windows.Controls.Primitives.UniformGrid Panel = new() { Columns = 4 };
            public void Add(string label, System.Windows.Controls.Control input)
            {
                var l = new StackPanel { Margin = new Thickness(0, 0, 12, 4) };
                // Long labels are cut with an ellipsis, and the tooltip shows the full text.
                l.Children.Add(new TextBlock { Text = label, Style = Ui.St("Label"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = label });
                l.Children.Add(input);
                Panel.Children.Add(l);
            }
        }

        void Fill(Order o)
        {
            plate.Text = o.Plate;
            // Any stored type other than "abholung" maps to delivery.
            type.SelectedIndex = o.Type == "abholung" ? 1 : 0;
            reference.Text = o.Reference; customer.Text = o.Customer; street.Text = o.Street;
            // An empty country shows DE, the same default that Body applies.
            zip.Text = o.Zip; city.Text = o.City; country.Text = o.Country == "" ? "DE" : o.Country;
            timeFrom.Text = o.TimeFrom; timeTo.Text = o.TimeTo; goods.Text = o.Goods;
            contact.Text = o.Contact; note.Text = o.Note; recipient.Text = o.RecipientEmail;
            lat = o.Lat; lon = o.Lon;
            // The stored image is not loaded, only a hint is shown. imagePath stays null, so an
            // edit sends no image key unless a new image is picked.
            if (o.HasImage) imageInfo.Text = "Bild vorhanden – neues Bild wählen ersetzt es.";
        }

        void UpdatePickInfo()
        {
            // Coordinates are shown only when both are set. Invariant formatting keeps a dot as
            // the decimal separator under any culture, for example 51.23456, 6.78901.
            pickInfo.Text = lat.HasValue && lon.HasValue
                ? FormattableString.Invariant($"  Punkt: {lat:0.00000}, {lon:0.00000} – das Navi fährt genau dorthin.")
                : "  Kein Punkt gewählt – das Navi fährt die Adresse an.";
        }

        /// <summary>
        /// The keys are the API field names. Text fields are trimmed, and the WhatsApp number is
        /// not included.
        /// </summary>
        Dictionary<string, object?> Body()
        {
            var d = new Dictionary<string, object?>
            {
                ["plate"] = plate.Text.Trim(), ["type"] = ((type.SelectedItem as ComboBoxItem)?.Tag as string) ?? "zustellung",
                ["reference"] = reference.Text.Trim(), ["customer"] = customer.Text.Trim(),
                ["street"] = street.Text.Trim(), ["zip"] = zip.Text.Trim(), ["city"] = city.Text.Trim(),
                ["country"] = country.Text.Trim() == "" ? "DE" : country.Text.Trim(),
                ["time_from"] = timeFrom.Text.Trim(), ["time_to"] = timeTo.Text.Trim(),
                ["goods"] = goods.Text.Trim(), ["contact"] = contact.Text.Trim(), ["note"] = note.Text.Trim(),
                ["recipient_email"] = recipient.Text.Trim(), ["lat"] = lat, ["lon"] = lon
            };
            if (imagePath != null)
            {
                // For example "scan.PNG" gives "png". Every other extension, including jpg and
                // jpeg, is labelled jpeg.
                var ext = Path.GetExtension(imagePath).ToLowerInvariant().TrimStart('.');
                var mime = ext == "png" ? "png" : ext == "webp" ? "webp" : "jpeg";
                // The whole file is sent inline as a base64 data URI. Base64 grows data by 4/3, so
                // a 6 MB file becomes about 8 MB of text. ReadAllBytes can throw IOException,
                // which SaveAsync catches.
                d["image"] = "data:image/" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(imagePath));
            }
            return d;
        }

        async Task SaveAsync()
        {
            msg.Text = "";
            if (plate.Text.Trim() == "") { msg.Text = "Bitte Kennzeichen / Fahrer angeben."; return; }
            // A new order needs at least one of city, postcode, map point or photo; edits skip
            // this check.
            if (existing == null && imagePath == null && city.Text.Trim() == "" && zip.Text.Trim() == "" && !lat.HasValue)
            { msg.Text = "Bitte Ort, PLZ, einen Kartenpunkt oder ein Lieferschein-Foto angeben."; return; }
            try
            {
                // Body runs inside the try because reading the image can throw.
                var b = Body();
                if (existing == null)
                {
                    // The returned LinkResult's Id is passed to store.Remember together with
                    // "neu".
                    var lr = await store.Api.PostAsync<LinkResult>("create_order", b);
                    store.Remember(lr.Id, "neu");
                    Saved = true;
                    Ui.Info($"✓ Auftrag gesendet – er erscheint jetzt in der App von {plate.Text.Trim()}.");
                }
                else
                {
                    // An edit sends the same fields plus the order id.
                    b["id"] = existing.Id;
                    await store.Api.PostAsync("update_order", b);
                    Saved = true;
                }
                // The dialog closes only after success. On an error it stays open, msg shows the
                // reason and Saved stays false.
                Close();
            }
            catch (ApiException ex) { msg.Text = ex.Message; }
            catch (IOException ex) { msg.Text = "Bild konnte nicht gelesen werden: " + ex.Message; }
        }

        void OpenWhatsApp()
        {
            // Uses the untrimmed field texts and leaves empty fields out; the reference, if any,
            // is added to the heading.
            var lines = new List<string> { "🚚 Neuer Auftrag" + (reference.Text != "" ? " " + reference.Text : "") };
            if (customer.Text != "") lines.Add("Kunde: " + customer.Text);
            // Street and "postcode city" are joined by a comma and blank parts dropped. With an
            // empty street and only a city, just the city remains.
            var ziel = string.Join(", ", new[] { street.Text, (zip.Text + " " + city.Text).Trim() }.Where(x => x.Trim() != ""));
            if (ziel != "") lines.Add("Ziel: " + ziel);
            // The point is sent as a Google Maps search link with five decimals in invariant
            // format.
            if (lat.HasValue && lon.HasValue) lines.Add(FormattableString.Invariant($"Punkt: https://www.google.com/maps/search/?api=1&query={lat:0.00000},{lon:0.00000}"));
            // A single bound is still shown, for example "Zeitfenster: 08:00–" when only the start
            // is set.
            if (timeFrom.Text != "" || timeTo.Text != "") lines.Add("Zeitfenster: " + timeFrom.Text + "–" + timeTo.Text);
            if (goods.Text != "") lines.Add("Ware: " + goods.Text);
            if (contact.Text != "") lines.Add("Kontakt: " + contact.Text);
            if (note.Text != "") lines.Add("Hinweis: " + note.Text);
            lines.Add("Details und Lieferschein in der Galravan-App.");
            // Keeps digits only, for example "+49 (0) 12-34" becomes "4901234".
            var number = new string(waNumber.Text.Where(char.IsDigit).ToArray());
            // The lines are joined with newlines and fully URL-escaped into the text parameter of
            // the wa.me link.
            Ui.OpenUrl("https://wa.me/" + number + "?text=" + Uri.EscapeDataString(string.Join("\n", lines)));
        }
    }
}

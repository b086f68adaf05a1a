/*
 * A login dialog that signs in through ApiClient using the token of the current license. It stores
 * the email, and the password only when Remember is checked, as JSON in SecureStore under the
 * "anmeldung" entry. The constructor restores that entry, and on Loaded it may start a login on
 * its own. A 402 response triggers one license refresh and one retry with the new token.
 * ForgetPassword rewrites the entry with only the email. The license link opens the info window,
 * then either refreshes the license line or closes the dialog when the license is gone.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PelmeZa.Core;

namespace PelmeZa
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// The record kept in SecureStore. An empty Password means none is remembered.
        /// </summary>
        private sealed class Saved { public string Email { get; set; } = ""; public string Password { get; set; } = ""; }
        private const string Store = "anmeldung";
        private readonly ApiClient api;

        public LoginWindow(ApiClient api, string message = "", bool autoLogin = true)
        {
            InitializeComponent();
            this.api = api;
            var lic = LicenseService.Current;
            // Shows the company, or the key when the company is empty, plus used and total seats,
            // for example "3/5 PCs".
            LicInfo.Text = lic == null ? "" : "Lizenz: " + (lic.Company != "" ? lic.Company : lic.Key) + $" · {lic.Used}/{lic.Seats} PCs";

            // gespeicherte Anmeldung laden
            Saved? s = null;
            // Missing, unreadable or malformed stored data is swallowed and treated as nothing
            // saved.
            try { var json = SecureStore.Load(Store); if (json != null) s = JsonSerializer.Deserialize<Saved>(json); } catch { }
            if (s != null)
            {
                EmailBox.Text = s.Email; PwBox.Password = s.Password;
                // Remember starts checked only when a password was stored.
                Remember.IsChecked = s.Password != "";
            }
            if (message != "") ShowMsg(message);
            Loaded += (_, _) =>
            {
                if (EmailBox.Text == "") EmailBox.Focus(); else PwBox.Focus();
                // Auto-login runs only when enabled, a password is stored and no message was
                // passed. A dialog opened with a message therefore waits for the user.
                if (autoLogin && s != null && s.Password != "" && message == "") // direkt nach vorherigem Login automatisch hinein
                    Login_Click(this, new RoutedEventArgs());
            };
        }

        private void ShowMsg(string text)
        {
            Msg.Text = text;
            Msg.Visibility = Visibility.Visible;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailBox.Text.Trim();
            if (email == "" || PwBox.Password == "") { ShowMsg("Bitte Name und Passwort eingeben."); return; }
            var l = LicenseService.Current;
            // Login cannot proceed without a license, because its token is sent with the
            // credentials.
            if (l == null) { ShowMsg("Keine Lizenz auf diesem PC."); return; }

            // The finally block restores the button only while the window is still loaded. After
            // DialogResult is set the dialog has closed.
            LoginBtn.IsEnabled = false; LoginBtn.Content = "Melde an …";
            try
            {
                // On success the email is always saved. The password is saved only when Remember
                // is checked; otherwise any stored password is overwritten.
                await api.LoginAsync(email, PwBox.Password, l.Token);
                // Anmeldung merken – nächstes Mal meldet sich der PC damit wieder an
                if (Remember.IsChecked == true)
                    SecureStore.Save(Store, JsonSerializer.Serialize(new Saved { Email = email, Password = PwBox.Password }));
                else
                    SecureStore.Save(Store, JsonSerializer.Serialize(new Saved { Email = email }));
                DialogResult = true;
            }
            catch (ApiException ex) when (ex.Status == 402)
            {
                // evtl. wurden neue PC-Plätze hinzugebucht → Lizenz neu laden, einmal nachversuchen
                var r = await LicenseService.RefreshAsync();
                // The retry happens only if the refresh succeeded and a license exists. A second
                // failure is just shown, with no further attempt.
                if (r.Ok && LicenseService.Current != null)
                {
                    try { await api.LoginAsync(email, PwBox.Password, LicenseService.Current.Token); DialogResult = true; return; }
                    catch (ApiException ex2) { ShowMsg(ex2.Message); }
                }
                else ShowMsg(r.Error != "" ? r.Error : ex.Message);
            }
            catch (ApiException ex) { ShowMsg(ex.Message); }
            finally { if (IsLoaded) { LoginBtn.IsEnabled = true; LoginBtn.Content = "Anmelden"; } }
        }

        // gemerktes Passwort löschen (Benutzer bleibt)
        public static void ForgetPassword()
        {
            // Keeps the stored email and blanks the password, giving an empty email when nothing
            // was stored. If loading or parsing throws, the whole entry is deleted instead.
            try
            {
                var json = SecureStore.Load(Store);
                var s = json != null ? JsonSerializer.Deserialize<Saved>(json) : null;
                SecureStore.Save(Store, JsonSerializer.Serialize(new Saved { Email = s?.Email ?? "" }));
            }
            catch { SecureStore.Delete(Store); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Ui.OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        // Link „📄 Lizenz" unter dem Anmelde-Knopf → Lizenzdaten-Fenster
        private void License_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the info window closes, so Current is read after any change
            // made there.
            new LicenseInfoWindow { Owner = this }.ShowDialog();
            // wurde der Lizenzschlüssel dort gelöscht? → Fenster schließen
            if (LicenseService.Current == null) { DialogResult = false; return; }
            var l = LicenseService.Current;
            // Same format as the license line set in the constructor.
            LicInfo.Text = "Lizenz: " + (l.Company != "" ? l.Company : l.Key) + $" · {l.Used}/{l.Seats} PCs";
        }
    }
}

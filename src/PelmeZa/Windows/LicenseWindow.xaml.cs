/*
 * A dialog that takes a license key, activates it through LicenseService and closes with
 * DialogResult true on success or false on cancel. An optional message from the caller is shown at
 * the top, and the key box is prefilled with the key of the currently loaded license.
 */
using System.Windows;
using PelmeZa.Core;

namespace PelmeZa
{
    public partial class LicenseWindow : Window
    {
        public LicenseWindow(string message)
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty(message)) ShowMsg(message);
            // Uses an empty box when no license is loaded.
            KeyBox.Text = LicenseService.Current?.Key ?? "";
            Loaded += (_, _) => KeyBox.Focus();
        }

        private void ShowMsg(string text)
        {
            Msg.Text = text;
            Msg.Visibility = Visibility.Visible;
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            var key = KeyBox.Text.Trim();
            // Keys shorter than 16 characters after trimming are rejected here without calling the
            // service.
            if (key.Length < 16) { ShowMsg("Bitte den vollständigen Schlüssel eingeben."); return; }
            // Disabling the button during the await stops a second click from starting a parallel
            // activation.
            ActivateBtn.IsEnabled = false; ActivateBtn.Content = "Prüfe …";
            var r = await LicenseService.ActivateAsync(key);
            ActivateBtn.IsEnabled = true; ActivateBtn.Content = "Freischalten";
            if (!r.Ok) { ShowMsg(r.Error); return; }
            // Reads the license that activation just stored. The summary leaves out the company
            // when it is empty, and the seat line when Current is null.
            var l = LicenseService.Current;
            MessageBox.Show(
                $"Lizenz freigeschaltet{(l != null && l.Company != "" ? " für " + l.Company : "")}.\n" +
                (l != null ? $"Belegte PC-Plätze: {l.Used} von {l.Seats} · gültig bis: {l.ExpiresText}" : ""),
                "PelmeZa", MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult closes the modal dialog and reports success to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Ui.OpenUrl(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}

/*
 * Checks a remote JSON document for a newer version and announces it through an event. Only an
 * interactive check with the user's consent downloads the installer to the temp folder, starts it
 * and shuts the application down. Silent checks show the user nothing, including errors.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using PelmeZa.Core;

namespace PelmeZa;

/// <summary>Prüft version.json auf eine neuere Version und installiert sie auf Wunsch.</summary>
public static class Updater
{
    /// <summary>
    /// Raised whenever a newer version is found, including during silent checks, before any prompt.
    /// </summary>
    public static event Action<string>? UpdateAvailable;

    /// <summary>
    /// The long timeout also covers downloading the installer through this same client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private sealed class VersionInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
    }

    public static async Task CheckAsync(Window owner, bool interactive = false)
    {
        try
        {
            var info = Json.Parse<VersionInfo>(await Http.GetStringAsync(Config.UpdateInfoUrl));
            // Versions compare component by component, so 1.10.0 counts as newer than 1.9.0; a
            // missing or unparseable entry is treated as no update.
            if (info == null || !Version.TryParse(info.Version, out var latest) || latest <= Version.Parse(Config.Version))
            {
                if (interactive) Ui.Info($"PelmeZa ist aktuell (Version {Config.Version}).");
                return;
            }
            UpdateAvailable?.Invoke(info.Version);
            if (!interactive || !Ui.Confirm($"Version {info.Version} ist verfügbar (installiert: {Config.Version}).\n" +
                                            "Jetzt herunterladen und installieren? PelmeZa wird dafür beendet.")) return;
            var file = Path.Combine(Path.GetTempPath(), $"PelmeZa-Setup-{info.Version}.exe");
            await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(info.Url));
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            owner.Close();
            Application.Current.Shutdown();
        }
        catch (Exception e)
        {
            if (interactive) Ui.Error("Die Suche nach Updates ist fehlgeschlagen: " + e.Message);
        }
    }
}

using Microsoft.Win32;

namespace PelmeZa.Views;

/// <summary>
/// Automatischer Start der Software beim Anmelden über den üblichen Registry-Schlüssel in HKCU
/// (kein Admin nötig, nur dieses Konto).
/// </summary>
public static class Autostart
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "PelmeZa";

    public static bool Enabled
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(Key);
                // Any value under this name counts as enabled, even one naming another path.
                return k?.GetValue(Name) != null;
            }
            catch { return false; }
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(Key, true) ?? Registry.CurrentUser.CreateSubKey(Key);
            // Quotes keep a program path containing spaces from being split at the first space.
            if (on) k.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
            else k.DeleteValue(Name, false);
        }
        catch (Exception e) { Ui.Error("Autostart konnte nicht geändert werden: " + e.Message); }
    }
}

/*
 * Holds the app's fixed endpoints and derives the API, license, web dispatch and account addresses
 * from a base site that the PELMEZA_SITE environment variable can replace; it also reports the
 * assembly version and the local data folder.
 */
using System.IO;
using System.Reflection;

namespace PelmeZa.Core;

public static class Config
{
    public const string SiteUrl = "https://galravan.example/";
    /// <summary>Basisadresse; PELMEZA_SITE (z. B. http://127.0.0.1:5080/) zeigt auf einen anderen Server.</summary>
    private static string Site => Environment.GetEnvironmentVariable("PELMEZA_SITE") is { Length: > 0 } s ? s : SiteUrl;
    /// <summary>
    /// Paths are appended directly, so an override must end with a slash.
    /// </summary>
    public static string ApiUrl => Site + "dispo/api.php";
    public static string LicenseUrl => Site + "desktop.php";
    public static string WebDispoUrl => Site + "dispo/";
    public static string AccountUrl => Site + "konto.php";
    public const string MapStyle = "https://tiles.openfreemap.org/styles/liberty";
    public const string UpdateInfoUrl =
        "https://raw.githubusercontent.com/example-user/LkwNavi-Updates/main/windows/version.json";

    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelmeZa");
            // The folder is created on every read; CreateDirectory does nothing if it already
            // exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

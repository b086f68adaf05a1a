using System.IO;
using System.Reflection;

namespace PelmeZa.Core;

public static class Config
{
    public const string SiteUrl = "https://galravan.example/";
    public static string ApiUrl => "https://galravan.example/dispo/api.php";
    public static string LicenseUrl => "https://galravan.example/desktop.php";
    public static string WebDispoUrl => "https://galravan.example/dispo/";
    public static string AccountUrl => "https://galravan.example/konto.php";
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
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

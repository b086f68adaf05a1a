/*
 * Copies every embedded resource whose name starts with "web/" into a versioned folder under
 * Config.DataDir, then caches that folder path. Dir triggers the extraction on first access. Later
 * calls return the cached path without touching the disk.
 */
using System;
using System.IO;
using System.Reflection;

namespace PelmeZa.Core
{
    /// <summary>
    /// WebView2 lädt keine eingebetteten Ressourcen. Deshalb werden die Web-Dateien
    /// beim Start in den Benutzerordner entpackt und von dort geladen.
    /// </summary>
    public static class WebAssets
    {
        private static string? dir;
        public static string Dir => dir ?? Extract();

        public static string Extract()
        {
            if (dir != null) return dir;
            // Using a separate folder per Config.Version means a new version extracts into a fresh
            // folder. Files from older versions are left where they are.
            var target = Path.Combine(Config.DataDir, "web", Config.Version);
            Directory.CreateDirectory(target);

            var asm = Assembly.GetExecutingAssembly();
            foreach (var res in asm.GetManifestResourceNames())
            {
                // web/index.html → index.html (den "web/"-Präfix weg!)
                var name = res.Replace('\\', '/');
                if (!name.StartsWith("web/")) continue;
                // Drops the four-character prefix, so "web/css/app.css" becomes "css/app.css".
                var rel = name.Substring(4);
                var file = Path.Combine(target, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);

                using var s = asm.GetManifestResourceStream(res);
                if (s == null) continue;
                // An existing file is kept when its length equals the resource length. Only the
                // sizes are compared, not the contents.
                if (File.Exists(file) && new FileInfo(file).Length == s.Length) continue;
                using var fs = File.Create(file);
                s.CopyTo(fs);
            }
            // The path is cached only after all files are written. If a write throws, dir stays
            // null and the next access runs the extraction again.
            dir = target;
            return target;
        }
    }
}

/*
 * Saves named strings to disk encrypted with Windows DPAPI in the current-user scope, one ".dat"
 * file per name under Config.DataDir. Save overwrites any existing file. Load returns null when
 * the file is missing or cannot be decrypted. Delete swallows every error.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace PelmeZa.Core
{
    /// <summary>Der Windows-Schlüsselbund für den Desktop: DPAPI.
    /// Gebunden an den Windows-Benutzer — ein zweiter Account auf demselben Rechner
    /// kommt nicht ran.</summary>
    public static class SecureStore
    {
        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect. Changing this value
        /// makes all existing files unreadable, and Load then returns null for them.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelmeZa-Windows");

        private static string PathOf(string name) => Path.Combine(Config.DataDir, name + ".dat");

        public static void Save(string name, string text)
        {
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PathOf(name), enc);
        }

        public static string? Load(string name)
        {
            try
            {
                var p = PathOf(name);
                if (!File.Exists(p)) return null;
                var dec = ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(dec);
            }
            catch { return null; }
        }

        public static void Delete(string name)
        {
            try { File.Delete(PathOf(name)); } catch { }
        }
    }
}

/*
 * Activates, refreshes and deactivates a desktop license. Each call POSTs the key, a derived
 * device ID and the app version to the license URL, then checks the returned token's signature
 * against an embedded public key before storing it through SecureStore. Current is filled by Load
 * or by a successful save, and cleared by Forget; RefreshAsync and DeactivateAsync load the stored
 * license first if Current is empty. When the server can't be reached, a refresh still succeeds if
 * the stored token is correctly signed, is of type desktop, is bound to this device and has not
 * expired. Certain server error codes delete the stored license.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelmeZa.Core;

/// <summary>
/// Lizenz-Aktivierung: Schlüssel + Geräte-ID an den Lizenzserver,
/// signierte Antwort prüfen, merken. Die Signatur wird offline geprüft –
/// der öffentliche Schlüssel steckt fest in der App.
/// </summary>
public static class LicenseService
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9DXHfC7EzlhLIcP97gMHjNLCxbTurP3aT8eR3Av3OSMEovyoYm2zBYC4JxgN4Jnv1hPErGH+0y+Nlit/8GZ/vg==";
    private const string StoreName = "lizenz";

    /// <summary>
    /// A single client serves all license calls. A timeout surfaces as TaskCanceledException, which
    /// CallAsync treats as offline.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PelmeZa/" + Config.Version + " (Windows)");
        return c;
    }

    /// <summary>Aktive Lizenz im Speicher (null = nicht aktiviert).</summary>
    public static LicenseState? Current { get; private set; }

    /// <summary>
    /// Eindeutige Geräte-ID (32 Hex) – stabil auf diesem PC.
    /// </summary>
    public static string MachineId
    {
        // The ID is recomputed on every read. It comes from the Windows MachineGuid in the 64-bit
        // registry view. If that can't be read, a random GUID is generated once and kept under
        // "pc-id" so the ID stays stable. The source value is prefixed, hashed with SHA-256 and
        // cut to its first 16 bytes, which gives 32 lowercase hex characters.
        get
        {
            var root = "";
            try
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                root = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (root == "")
            {
                root = SecureStore.Load("pc-id") ?? "";
                if (root == "") { root = Guid.NewGuid().ToString("N"); SecureStore.Save("pc-id", root); }
            }
            var bytes = Encoding.UTF8.GetBytes("pelmeza|" + root);
            return Convert.ToHexString(SHA256.HashData(bytes), 0, 16).ToLowerInvariant();
        }
    }

    public static LicenseState? Load()
    {
        var raw = SecureStore.Load(StoreName);
        // When nothing is stored, Current is left as it was; a corrupt entry sets it to null.
        if (raw == null) return null;
        // Load and Save both use the default serializer options, not Json.Options, so the stored
        // property names match. Changing only one of them would break reading.
        try { Current = JsonSerializer.Deserialize<LicenseState>(raw); }
        catch { Current = null; }
        return Current;
    }

    private static void Save(LicenseState s)
    {
        Current = s;
        SecureStore.Save(StoreName, JsonSerializer.Serialize(s));
    }

    public static void Forget()
    {
        Current = null;
        SecureStore.Delete(StoreName);
    }

    /// <summary>
    /// Code holds the server's code or a local one (none, offline, bad_response, bad_signature).
    /// Offline marks the failures after which RefreshAsync may fall back to the stored token.
    /// </summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        public string Error { get; init; } = "";
        public string Code { get; init; } = "";
        public bool Offline { get; init; }
    }

    public static Task<Result> ActivateAsync(string key) => CallAsync("activate", key);

    public static async Task<Result> RefreshAsync()
    {
        var s = Current ?? Load();
        if (s == null) return new Result { Ok = false, Code = "none", Error = "Noch keine Lizenz eingegeben." };
        var r = await CallAsync("refresh", s.Key);
        if (r.Ok) return r;
        // If the server can't be reached but the stored token is still usable, the result reports
        // success, sets the Offline flag and passes the connection message on for display.
        if (r.Offline && TokenUsableOffline(s.Token))
            return new Result { Ok = true, Offline = true, Error = r.Error };
        // These codes delete the local license. Other failures, such as bad_signature or offline
        // without a usable token, leave it in place.
        if (r.Code is "not_activated" or "blocked" or "expired" or "unknown_key" or "wrong_product")
            Forget();
        return r;
    }

    public static async Task<Result> DeactivateAsync()
    {
        var s = Current ?? Load();
        // With no stored license, deactivation counts as success. Otherwise the local copy is
        // removed only after the server confirms.
        if (s == null) return new Result { Ok = true };
        var r = await CallAsync("deactivate", s.Key);
        if (r.Ok) Forget();
        return r;
    }

    private static async Task<Result> CallAsync(string action, string key)
    {
        // This is a dictionary serialized with default options, so the keys are sent exactly as
        // written here.
        var body = new Dictionary<string, string>
        {
            ["key"] = key,
            ["machine"] = MachineId,
            ["machine_name"] = Environment.MachineName,
            ["version"] = Config.Version,
        };
        string text;
        try
        {
            using var resp = await Http.PostAsync(Config.LicenseUrl + "?action=" + action,
                new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            text = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new Result { Ok = false, Offline = true, Code = "offline", Error = "Keine Verbindung zum Lizenzserver." };
        }
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // The HTTP status is not checked. Any body without "ok": true is a failure that
            // carries the server's error text and code.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return new Result
                {
                    Ok = false,
                    Error = root.TryGetProperty("error", out var e) ? e.GetString() ?? "Unbekannter Fehler" : "Unbekannter Fehler",
                    Code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "",
                };
            // Deactivation returns no token, so nothing is verified or saved.
            if (action == "deactivate") return new Result { Ok = true };
            // GetProperty throws if "token" is missing, and the catch below then reports
            // bad_response.
            var token = root.GetProperty("token").GetString() ?? "";
            if (!SignatureOk(token))
                return new Result { Ok = false, Code = "bad_signature", Error = "Die Antwort des Lizenzservers ist nicht echt (Signatur falsch)." };
            // Seats, Used and Expires fall back to 0 when they are missing or not integers.
            Save(new LicenseState
            {
                Key = key,
                Token = token,
                Company = root.TryGetProperty("company", out var co) ? co.GetString() ?? "" : "",
                Seats = root.TryGetProperty("seats", out var se) && se.TryGetInt32(out var s) ? s : 0,
                Used = root.TryGetProperty("used", out var us) && us.TryGetInt32(out var u) ? u : 0,
                Expires = root.TryGetProperty("expires", out var ex) && ex.TryGetInt64(out var x) ? x : 0,
            });
            return new Result { Ok = true };
        }
        catch (Exception)
        {
            // This is also flagged offline, so RefreshAsync may accept a usable stored token when
            // the reply can't be parsed.
            return new Result { Ok = false, Offline = true, Code = "bad_response", Error = "Unerwartete Antwort vom Lizenzserver." };
        }
    }

    // MARK: - Token

    /// Nutzlast des Tokens als JSON (ohne Signaturpruefung – die passiert separat).
    public static JsonElement? Payload(string token)
    {
        try
        {
            // The token has the form payload.signature, both base64url-encoded. Clone is needed
            // because the document is disposed on return.
            using var doc = JsonDocument.Parse(B64Url(token.Split('.')[0]));
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    private static byte[] B64Url(string s)
    {
        // Converts base64url back to standard base64 and restores the padding. A length of 10
        // gives 10 % 4 = 2, so "==" is appended. A remainder of 1 gets no padding and makes the
        // decode throw.
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// Prueft die Signatur des Tokens (ECDSA, ersatzweise RSA).
    public static bool SignatureOk(string token)
    {
        if (string.IsNullOrEmpty(PublicKey)) return token.Contains('.'); // noch kein Lizenzserver: offline annehmen
        var parts = token.Split('.');
        // The signed data is the payload's ASCII text exactly as received, not its decoded bytes.
        if (parts.Length != 2) return false;
        try
        {
            var data = Encoding.ASCII.GetBytes(parts[0]);
            var sig = B64Url(parts[1]);
            var der = Convert.FromBase64String(PublicKey);

            // Das Token kommt normalerweise nach ES256 vom Server. Falls einmal RSA
            // verwendet wird, funktioniert es hier auch.
            try
            {
                // The signature must be DER-encoded. Only a CryptographicException, such as a key
                // that isn't EC, falls through to RSA; a failed EC check returns false directly.
                using var e = ECDsa.Create();
                e.ImportSubjectPublicKeyInfo(der, out _);
                return e.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException) { }

            // The RSA check uses PKCS#1 v1.5 padding with SHA-256, and any exception from the
            // whole check yields false.
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(der, out _);
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    private static bool TokenUsableOffline(string token)
    {
        if (!SignatureOk(token)) return false;
        var p = Payload(token);
        if (p == null) return false;
        var root = p.Value;
        bool desktop = root.TryGetProperty("type", out var t) && t.GetString() == "desktop";
        bool device = root.TryGetProperty("device", out var d) && d.GetString() == MachineId;
        // An expiry equal to the current second already counts as expired.
        bool notExpired = root.TryGetProperty("exp", out var e)
                          && e.TryGetInt64(out var until)
                          && until > Fmt.Now;
        return desktop && device && notExpired;
    }
}

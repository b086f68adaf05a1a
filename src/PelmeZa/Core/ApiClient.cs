/*
 * Wraps one HttpClient session against the dispatch API. Every request goes through a shared
 * handler whose cookie container keeps the server session, and JSON calls funnel into SendAsync,
 * which turns transport failures and non-success statuses into ApiException and deserializes the
 * body. LoginAsync has to run first, because it stores the CSRF token that PostAsync attaches to
 * every later POST, along with the user and company. The logo, photo and order-image downloads
 * call HttpClient directly, so they bypass SendAsync's error mapping and never raise
 * SessionExpired.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace PelmeZa.Core;

/// <summary>
/// Status carries the HTTP status code, or 0 when SendAsync got no response because of a timeout or
/// a connection failure.
/// </summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Ein Client, eine Sitzung: Cookies bleiben im Container, der
/// CSRF-Token geht mit jedem POST mit.</summary>
public sealed class ApiClient
{
    /// <summary>
    /// SendAsync raises this on a 401 reply, just before throwing the ApiException, unless the call
    /// passed raiseExpired false as LoginAsync does.
    /// </summary>
    public event Action? SessionExpired;

    private readonly CookieContainer cookies = new();
    private readonly HttpClient http;

    public string Csrf { get; private set; } = "";
    public UserInfo Me { get; private set; } = new();
    public bool IsOwner => Me.IsOwner;
    public string Company { get; set; } = "";

    public ApiClient()
    {
        var handler = new HttpClientHandler { CookieContainer = cookies, UseCookies = true,
            AutomaticDecompression = DecompressionMethods.All };
        // The 90-second timeout surfaces as TaskCanceledException, which SendAsync maps to the
        // timeout message.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PelmeZa/" + Config.Version + " (Windows)");
        http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Only the action is escaped; query is appended verbatim, so callers pass it already escaped
    /// and starting with "&amp;", e.g. "&amp;open=1".
    /// </summary>
    private static string Url(string action, string query = "") =>
        Config.ApiUrl + "?action=" + Uri.EscapeDataString(action) + query;

    public async Task<LoginResult> LoginAsync(string email, string password, string desktopToken)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url("login"))
        {
            Content = new StringContent(Json.Write(new Dictionary<string, string>
            {
                ["email"] = email, ["password"] = password,
            }), Encoding.UTF8, "application/json")
        };
        req.Headers.Add("X-Desktop-Token", desktopToken);
        // Login sends no CSRF header and suppresses SessionExpired, so a 401 here only throws an
        // ApiException.
        var result = await SendAsync<LoginResult>(req, raiseExpired: false);
        Csrf = result.Csrf;
        Me = result.User;
        Company = result.Company;
        return result;
    }

    public async Task LogoutAsync()
    {
        // Any failure of the logout call is ignored; the local CSRF token is cleared regardless,
        // while Me and Company keep their values.
        try { await PostAsync<System.Text.Json.JsonElement>("logout", new { }); } catch { }
        Csrf = "";
    }

    public Task<T> GetAsync<T>(string action, string query = "") =>
        SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, Url(action, query)));

    public Task<T> PostAsync<T>(string action, object body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Url(action))
        {
            Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json"),
        };
        // The token is empty until LoginAsync has run.
        req.Headers.Add("X-CSRF-Token", Csrf);
        return SendAsync<T>(req);
    }

    public Task PostAsync(string action, object body) =>
        PostAsync<System.Text.Json.JsonElement>(action, body);

    public async Task<byte[]?> GetLogoAsync()
    {
        try
        {
            using var resp = await http.GetAsync(Url("company_logo"));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public async Task<byte[]?> GetPhotoAsync()
    {
        try
        {
            using var resp = await http.GetAsync(Url("company_photo"));
            return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
        }
        catch { return null; }
    }

    public async Task<byte[]?> GetImageAsync(string orderId)
    {
        // Unlike the logo and photo calls, only a 404 yields null; other error statuses throw
        // ApiException, and exceptions from GetAsync itself are not caught here.
        var resp = await http.GetAsync(Url("order_image", "&id=" + Uri.EscapeDataString(orderId)));
        try
        {
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            if (!resp.IsSuccessStatusCode) throw new ApiException((int)resp.StatusCode, "Bild konnte nicht geladen werden.");
            return await resp.Content.ReadAsByteArrayAsync();
        }
        finally { resp.Dispose(); }
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage req, bool raiseExpired = true)
    {
        HttpResponseMessage resp;
        try { resp = await http.SendAsync(req); }
        catch (TaskCanceledException)
        { throw new ApiException(0, "Der Server antwortet nicht (Zeitüberschreitung). Internetverbindung prüfen."); }
        catch (HttpRequestException e)
        { throw new ApiException(0, "Keine Verbindung zu galravan.example – bitte Internetverbindung prüfen. (" + e.Message + ")"); }

        using (resp)
        {
            var body = await resp.Content.ReadAsStringAsync();
            var status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
            {
                // The message is chosen in this order: a string "error" field in a JSON body wins;
                // a body that is not JSON gives the generic server text for 5xx; otherwise "Fehler
                // {status}" remains, so a JSON 500 without "error" keeps "Fehler 500".
                var message = $"Fehler {status}";
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("error", out var error)
                        && error.ValueKind == System.Text.Json.JsonValueKind.String)
                        message = error.GetString() ?? message;
                }
                catch
                {
                    if (status >= 500) message = "Serverfehler – bitte später erneut versuchen.";
                }
                if (status == 401 && raiseExpired) SessionExpired?.Invoke();
                throw new ApiException(status, message);
            }
            // JsonElement callers get the raw root. An empty or blank body becomes an empty
            // object, and Clone is needed because the document is disposed at the end of the
            // block.
            if (typeof(T) == typeof(System.Text.Json.JsonElement))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(
                    string.IsNullOrWhiteSpace(body) ? "{}" : body);
                return (T)(object)doc.RootElement.Clone();
            }
            try
            {
                // A body that deserializes to null throws "Leere Antwort"; malformed JSON is
                // caught below and reported as an unexpected answer with the same status.
                return Json.Parse<T>(body) ?? throw new ApiException(status, "Leere Antwort vom Server.");
            }
            catch (System.Text.Json.JsonException)
            {
                throw new ApiException(status, "Unerwartete Antwort vom Server.");
            }
        }
    }
}

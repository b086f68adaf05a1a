/*
 * Holds the stored license data; TokenExp and ExpiresText are derived and excluded from JSON.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace PelmeZa.Core;

/// <summary>Der im lokalen Speicher gehaltene Lizenzstand.</summary>
public sealed class LicenseState
{
    public string Key { get; set; } = "";
    public string Token { get; set; } = "";
    public int Seats { get; set; }
    public int Used { get; set; }
    public long Expires { get; set; }
    public string Company { get; set; } = "";

    /// <summary>
    /// Yields 0 when the token has no readable payload or its exp claim is missing or not an
    /// integer.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long TokenExp => LicenseService.Payload(Token)is { } p
        && p.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var v) ? v : 0;

    /// <summary>
    /// An Expires value of 0 or less means there is no end date.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ExpiresText => Expires > 0 ? Fmt.Local(Expires).ToString("dd.MM.yyyy") : "unbegrenzt";
}

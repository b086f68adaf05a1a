/*
 * Holds one public key as a Base64 string constant that is compiled into the program.
 */
namespace PelmeZa.Core
{
    /// <summary>Der öffentliche Produktionsschlüssel.</summary>
    public static class BuildInfo
    {
        public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9DXHfC7EzlhLIcP97gMHjNLCxbTurP3aT8eR3Av3OSMEovyoYm2zBYC4JxgN4Jnv1hPErGH+0y+Nlit/8GZ/vg==";
    }
}

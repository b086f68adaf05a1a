extern alias server;
using System.Runtime.CompilerServices;
using PelmeZa.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeZa.Tests;

/// <summary>Jeder Test bekommt einen frischen Stand-in-Server auf einem freien Port; das Programm
/// zeigt über PELMEZA_SITE darauf, sein Datenordner liegt in einem Temp-Ordner.</summary>
public abstract class ServerTest : IAsyncLifetime
{
    protected const string Owner = "Anna Galler", OwnerPassword = "Disposition-2026";

    protected server::GalravanServer.StubServer Server = null!;

    /// <summary>
    /// Runs once when the test assembly loads, before any test, so every test in the run shares
    /// this one temp data folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTempDataDir() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pelmeza-").FullName);

    public async Task InitializeAsync()
    {
        Server = await server::GalravanServer.StubServer.StartAsync();
        // Environment variables are process-wide, which is why tests must not run in parallel.
        Environment.SetEnvironmentVariable("PELMEZA_SITE", Server.Site);
    }

    public async Task DisposeAsync() => await Server.DisposeAsync();

    /// <summary>Angemeldeter Client wie nach dem LoginWindow (die Lizenzprüfung liegt davor).</summary>
    protected static async Task<ApiClient> LoginAsync(string name = Owner, string password = OwnerPassword)
    {
        var api = new ApiClient();
        await api.LoginAsync(name, password, "desktop-token");
        return api;
    }

    /// <summary>Eine Adresse auf diesem Rechner, an der gerade niemand lauscht.</summary>
    internal static string ClosedSite()
    {
        // Port 0 lets the OS pick a free port; stopping the listener releases it, leaving an
        // address nobody listens on.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}/";
    }
}

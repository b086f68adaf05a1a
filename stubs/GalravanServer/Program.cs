// Stand-in für den Galravan-Webdienst (dispo/api.php) und den Lizenzserver (desktop.php):
// startet auf 127.0.0.1, Port aus dem ersten Argument (Standard 5080).
using GalravanServer;

var server = await StubServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine($"Galravan-Stand-in läuft auf {server.Site} – Programm mit PELMEZA_SITE={server.Site} starten. Ende mit Strg+C.");
await server.WaitAsync();

// Stand-in for the Ponto server, which is not in this repo: start it with
// `dotnet run --project stubs/PontoServer`; it listens where the kiosk's appsettings.json points.
await Ponto.Server.ServerApp.Create("http://localhost:5080").RunAsync();

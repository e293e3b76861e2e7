using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Ponto.Kiosk;
using Ponto.Kiosk.Fingerprint;
using Ponto.Kiosk.Services;
using Ponto.Server;
using Ponto.Shared;

namespace Ponto.Tests;

/// <summary>
/// The stub server on a free loopback port, and the kiosk's AppHost set as App.OnStartup sets it.
/// </summary>
internal sealed class KioskHarness : IAsyncDisposable
{
    // Values of stubs/PontoServer/seed.json.
    public const string Serial = "PQ-2026-0001";
    public const string SecondSerial = "PQ-2026-0002";
    public const string AnaCpf = "52998224725";
    public static readonly Guid CompanyId = Guid.Parse("5b1f3c2a-7d4e-4f6a-9b8c-0d1e2f3a4b5c");
    public static readonly Guid Ana = Guid.Parse("a1a1a1a1-0000-4000-8000-000000000001");
    public static readonly Guid Bruno = Guid.Parse("b2b2b2b2-0000-4000-8000-000000000002");

    private readonly Channel<DeviceEntryResponse?> _responses = Channel.CreateUnbounded<DeviceEntryResponse?>();

    private KioskHarness(WebApplication server) => Server = server;

    public WebApplication Server { get; }

    /// <summary>The stub started, after <paramref name="configure"/> adds what a test needs of it.</summary>
    public static async Task<KioskHarness> StartAsync(Action<WebApplication>? configure = null)
    {
        var server = ServerApp.Create("http://127.0.0.1:0");
        configure?.Invoke(server);
        await server.StartAsync();
        // Each test starts with no saved credentials and an empty database for the seeded company.
        KioskCredentialStore.ClearToken();
        SqliteConnection.ClearAllPools();
        var companyDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PontoKiosk", CompanyId.ToString("N"));
        if (Directory.Exists(companyDirectory)) Directory.Delete(companyDirectory, true);

        AppHost.AppCts = new CancellationTokenSource();
        AppHost.Settings = KioskSettings.Load();
        AppHost.Settings.ServerUrl = server.Urls.First();
        AppHost.Api = new ApiClient(AppHost.Settings);
        return new KioskHarness(server);
    }

    public static byte[] Touch(string code) => Encoding.UTF8.GetBytes("SIM:" + code);

    public static async Task Until(Func<bool> condition)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (!condition()) await Task.Delay(50, timeout.Token);
    }

    /// <summary>Activation, then the company's store and the services, in App.OnStartup's order.</summary>
    public async Task ActivateAsync(string serial = Serial)
    {
        await AppHost.Api.ActivateKioskAsync(serial);
        AppHost.Store = new LocalStore(AppHost.Api.CompanyId!.Value);
        AppHost.Sync = new SyncService(AppHost.Store, AppHost.Api, AppHost.Settings);
        AppHost.Reader = FingerprintReaderFactory.Create(AppHost.Settings);
        AppHost.Identifier = new FingerprintIdentifier();
        AppHost.Identifier.Reload();
    }

    /// <summary>The sync loop with the subscriptions of MainWindow.ConfigureSync that the tests read.</summary>
    public Task RunSync()
    {
        AppHost.Sync.EntryProcessed += (_, response) => _responses.Writer.TryWrite(response);
        AppHost.Sync.TemplatesChanged += AppHost.Identifier.Reload;
        return AppHost.Sync.RunAsync(AppHost.AppCts.Token);
    }

    public async Task<DeviceEntryResponse?> NextResponseAsync() =>
        await _responses.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));

    /// <summary>As MainWindow.ScanLoopAsync: a touch identified, kept as pending, and the sync woken.</summary>
    public async Task<PendingEntry> PunchAsync(string code)
    {
        var reader = (SimulatedFingerprintReader)AppHost.Reader;
        var read = reader.ReadAsync(AppHost.AppCts.Token);
        reader.SubmitSimulatedTouch(code);
        var employee = AppHost.Identifier.Identify(await read) ?? throw new InvalidOperationException("Digital não reconhecida.");
        var entry = new PendingEntry(Guid.NewGuid(), employee.EmployeeId, employee.Name, DateTime.UtcNow, null);
        AppHost.Store.AddPending(entry);
        AppHost.Sync.Trigger();
        return entry;
    }

    /// <summary>The admin panel's enrollment of one finger.</summary>
    public static async Task EnrollAsync(Guid employeeId, params string[] codes)
    {
        await AppHost.Api.LoginAsync("admin", "ponto@2026");
        await AppHost.Api.EnrollFingerprintBatchAsync(employeeId, codes.Select(Touch).ToArray(), 0, CancellationToken.None);
        AppHost.Api.Logout();
    }

    /// <summary>An admin session on the stub, for what a person does in the server's panel.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var http = new HttpClient { BaseAddress = new Uri(Server.Urls.First() + "/") };
        using var login = await http.PostAsJsonAsync("api/auth/login", new LoginRequest("admin", "ponto@2026"));
        var session = await login.Content.ReadFromJsonAsync<LoginResponse>();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session!.Token);
        return http;
    }

    public async ValueTask DisposeAsync()
    {
        AppHost.AppCts.Cancel();
        await Server.DisposeAsync();
    }
}

/*
 * Checks kiosk parts without a server: the shipped settings, the reader factory's choice of
 * provider, the matching of simulated touches against stored templates, and the local store's
 * template replacement and pending queue. One test sets the static AppHost members directly, as
 * the app does, so test runs are made one at a time.
 */
using Ponto.Kiosk;
using Ponto.Kiosk.Fingerprint;
using Ponto.Kiosk.Services;
using Ponto.Shared;

// The tests share AppHost and the credential files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ponto.Tests;

public class KioskTests
{
    /// <summary>
    /// Builds a template from the same bytes KioskHarness.Touch gives for the code, so a simulated
    /// touch of that code can match it; the other fields are fixed filler.
    /// </summary>
    private static TemplateDto Template(Guid employeeId, string name, string simulatedCode) => new(
        employeeId, name, "M-1", "Operador", "08:00", "17:00", 60,
        Convert.ToBase64String(KioskHarness.Touch(simulatedCode)));

    [Fact]
    public void Settings_load_from_the_shipped_appsettings()
    {
        var settings = KioskSettings.Load();

        Assert.Equal("http://localhost:5080", settings.ServerUrl);
        Assert.Equal("Simulated", settings.FingerprintProvider);
        Assert.Equal(30, settings.SyncIntervalSeconds);
    }

    [Fact]
    public void Factory_picks_the_provider_in_any_case_and_refuses_an_unknown_one()
    {
        // The odd casing shows that the provider name is matched without regard to case.
        Assert.IsType<SimulatedFingerprintReader>(
            FingerprintReaderFactory.Create(new KioskSettings { FingerprintProvider = "sIMULATED" }));
        // The Futronic reader is chosen, and refuses to run off Windows.
        Assert.Throws<PlatformNotSupportedException>(
            () => FingerprintReaderFactory.Create(new KioskSettings { FingerprintProvider = "VENDOR" }));
        // An unknown provider name is not ignored: it throws, and the message quotes the name it
        // got.
        var ex = Assert.Throws<InvalidOperationException>(
            () => FingerprintReaderFactory.Create(new KioskSettings { FingerprintProvider = "Optical" }));
        Assert.Contains("'Optical'", ex.Message);
    }

    [Fact]
    public async Task Simulated_touch_is_identified_against_the_stored_templates()
    {
        var ana = Guid.NewGuid();
        AppHost.Store = new LocalStore(Guid.NewGuid());
        AppHost.Store.ReplaceTemplates([Template(Guid.NewGuid(), "Bruno", "B2"), Template(ana, "Ana", "A1")]);
        var reader = new SimulatedFingerprintReader();
        AppHost.Reader = reader;
        AppHost.Identifier = new FingerprintIdentifier();
        // Reload comes after ReplaceTemplates because the identifier takes the templates from the
        // store when it reloads.
        AppHost.Identifier.Reload();

        // The read is started before the touch is submitted, so the touch has a waiting read to
        // complete, in the same order as KioskHarness.PunchAsync.
        var read = reader.ReadAsync(CancellationToken.None);
        // The spaces and lower case still match the A1 template.
        reader.SubmitSimulatedTouch(" a1 ");
        Assert.Equal(ana, AppHost.Identifier.Identify(await read)?.EmployeeId);

        read = reader.ReadAsync(CancellationToken.None);
        reader.SubmitSimulatedTouch("Z9");
        // A touch that matches no template gives null, not an exception.
        Assert.Null(AppHost.Identifier.Identify(await read));
    }

    [Fact]
    public void Invalid_templates_leave_the_previous_ones_in_place()
    {
        var store = new LocalStore(Guid.NewGuid());
        store.ReplaceTemplates([Template(Guid.NewGuid(), "Ana", "A1")]);

        Assert.Throws<FormatException>(() => store.ReplaceTemplates(
            [Template(Guid.NewGuid(), "Bruno", "B2"), Template(Guid.NewGuid(), "Carla", "C3") with { TemplateBase64 = "não é base64" }]));

        // The failed replace kept nothing of the new list, so the one earlier template is all that
        // is left.
        Assert.Equal("Ana", Assert.Single(store.GetTemplates()).Name);
    }

    [Fact]
    public void Pending_entries_come_oldest_first_and_deferred_ones_wait_their_time()
    {
        var store = new LocalStore(Guid.NewGuid());
        var now = DateTime.UtcNow;
        PendingEntry Entry(int minutesAgo) => new(Guid.NewGuid(), Guid.NewGuid(), "Ana", now.AddMinutes(-minutesAgo), [1, 2, 3]);
        var (newer, older, deferred, sent) = (Entry(1), Entry(5), Entry(10), Entry(20));
        foreach (var entry in new[] { newer, older, deferred, sent }) store.AddPending(entry);
        // The synced entry never comes back, and the deferred one is not due until 30 seconds
        // after now.
        store.MarkSynced(sent.ClientId);
        store.MarkRetryable(deferred.ClientId, now.AddSeconds(30));

        // At now only the older and the newer entry are due, oldest first: 5 minutes ago, then 1
        // minute ago.
        var pending = store.GetPending(now);
        Assert.Equal([older.ClientId, newer.ClientId], pending.Select(p => p.ClientId));
        Assert.Equal(new byte[] { 1, 2, 3 }, pending[0].Photo);

        // At 31 seconds past now the deferred entry is due again, and with its timestamp 10
        // minutes ago it comes first.
        Assert.Equal([deferred.ClientId, older.ClientId, newer.ClientId],
            store.GetPending(now.AddSeconds(31)).Select(p => p.ClientId));
    }
}

/*
 * Runs the kiosk's ApiClient, sync loop and local store against the in-memory stub server, with a
 * fresh server for each test started by KioskHarness with its seeded serials and employees. Most
 * tests activate, start the sync loop in the background, then drive it with pending entries,
 * Trigger calls or admin requests and wait for the responses the loop reports. The stub's rules
 * decide the outcomes: the order of a day's entry types, repeated ClientIds, blocked serials and
 * enrollment states. Disposing the harness cancels AppHost.AppCts and stops the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Ponto.Kiosk;
using Ponto.Kiosk.Services;
using Ponto.Shared;
using static Ponto.Tests.KioskHarness;

namespace Ponto.Tests;

/// <summary>The kiosk's jobs against the stub server, through AppHost as the app joins it.</summary>
public class ServerJobTests
{
    [Fact]
    public async Task Activation_saves_company_and_token_and_shows_the_server_refusal()
    {
        await using var kiosk = await StartAsync();

        // The stub answers an unknown serial with 400 and an error text, and the client raises
        // that text as the exception's message.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => AppHost.Api.ActivateKioskAsync("PQ-0000-9999"));
        Assert.Equal("Serial de ativação não encontrado.", refused.Message);
        // A refused activation leaves the client without a company.
        Assert.Null(AppHost.Api.CompanyId);

        await AppHost.Api.ActivateKioskAsync(Serial);
        Assert.Equal(CompanyId, AppHost.Api.CompanyId);
        Assert.Equal("Padaria Pão Quente Ltda", KioskCredentialStore.ReadCompanyName());
        // The next start reads the saved token back.
        await new ApiClient(AppHost.Settings).ValidateKioskAsync();

        // A token left without its company is dropped, so the kiosk asks for activation again.
        KioskCredentialStore.ClearToken();
        KioskCredentialStore.SaveToken("token-sem-empresa");
        // Constructing the client is enough to find the token without a company and delete it.
        Assert.Null(new ApiClient(AppHost.Settings).CompanyId);
        Assert.Null(KioskCredentialStore.ReadToken());
    }

    [Fact]
    public async Task Punch_from_synced_templates_is_sent_and_confirmed_in_order()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();
        // Logs in as admin, uploads one capture for finger 0 and logs out, so the server holds the
        // template before the sync loop starts.
        await EnrollAsync(Ana, "A1");
        // Not awaited: the loop runs on AppHost.AppCts.Token, which the harness cancels when it is
        // disposed.
        _ = kiosk.RunSync();
        // Waits for the loop to fetch the template and for TemplatesChanged to reload the
        // identifier, so the punch below can be matched.
        await Until(() => AppHost.Identifier.Count == 1);

        var first = await kiosk.PunchAsync(" a1 ");
        var response = await kiosk.NextResponseAsync();
        // The stub gives each punch the next type of the employee's day by counting that day's
        // entries: none yet gives Entrada.
        Assert.Equal((EntryType.Entrada, "Ana Souza", false), (response!.Type, response.EmployeeName, response.Duplicate));
        await kiosk.PunchAsync("A1");
        // One entry already counted gives the second type of a day with a break, SaidaIntervalo.
        Assert.Equal(EntryType.SaidaIntervalo, (await kiosk.NextResponseAsync())!.Type);
        Assert.Equal(0, AppHost.Store.PendingCount());

        // Resending the first ClientId finds the stored entry, so the server answers Duplicate
        // with the original type and records nothing new.
        var resent = await AppHost.Api.PostEntryAsync(
            new DeviceEntryRequest(first.ClientId, Ana, first.TimestampUtc, "", AppHost.Settings.DeviceId), CancellationToken.None);
        Assert.True(resent!.Duplicate);
        Assert.Equal(EntryType.Entrada, resent.Type);
    }

    [Fact]
    public async Task Refused_punches_are_reported_and_leave_the_queue()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();
        _ = kiosk.RunSync();

        // Bruno has no break: Entrada, Saída, and then his day is closed.
        foreach (var minutesAgo in new[] { 3, 2, 1 })
            AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), Bruno, "Bruno Lima", DateTime.UtcNow.AddMinutes(-minutesAgo), null));
        AppHost.Sync.Trigger();
        Assert.Equal(EntryType.Entrada, (await kiosk.NextResponseAsync())!.Type);
        Assert.Equal(EntryType.Saida, (await kiosk.NextResponseAsync())!.Type);
        // With two entries already counted and a two-step day, the stub answers 409 with Rejected,
        // and the kiosk still reports that response.
        Assert.True((await kiosk.NextResponseAsync())!.Rejected);

        // An employee the server does not know comes back without a response.
        AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), Guid.NewGuid(), "Desconhecido", DateTime.UtcNow, null));
        AppHost.Sync.Trigger();
        // The stub answers 404 for an unknown employee; the loop reports a null response and drops
        // the entry from the queue.
        Assert.Null(await kiosk.NextResponseAsync());
        Assert.Equal(0, AppHost.Store.PendingCount());
    }

    [Fact]
    public async Task Punch_the_server_refuses_is_deferred_and_later_ones_still_sync()
    {
        // The server answers the first punch it gets with a validation error (422).
        var refused = 0;
        // The middleware is added before the server starts. Interlocked.Exchange returns 0 only on
        // the first call, so only the first time-entries request gets 422, and it never reaches
        // the handler.
        await using var kiosk = await StartAsync(server => server.Use(async (http, next) =>
        {
            if (http.Request.Path == "/api/device/time-entries" && Interlocked.Exchange(ref refused, 1) == 0)
                http.Response.StatusCode = StatusCodes.Status422UnprocessableEntity;
            else await next(http);
        }));
        await kiosk.ActivateAsync();
        // The Bruno entry is older, so it is sent first and gets the 422.
        AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), Bruno, "Bruno Lima", DateTime.UtcNow.AddMinutes(-2), null));
        AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), Ana, "Ana Souza", DateTime.UtcNow.AddMinutes(-1), null));
        _ = kiosk.RunSync();

        // The refused punch gives no response, so the first one read is the Ana entry's.
        Assert.Equal("Ana Souza", (await kiosk.NextResponseAsync())!.EmployeeName);
        Assert.Equal(1, AppHost.Store.PendingCount());
        // The refused entry is still stored but not due now: it was deferred rather than dropped
        // or resent at once.
        Assert.Empty(AppHost.Store.GetPending(DateTime.UtcNow));
    }

    [Fact]
    public async Task Offline_punch_stays_pending_and_deferred()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();
        await EnrollAsync(Ana, "A1");
        _ = kiosk.RunSync();
        await Until(() => AppHost.Identifier.Count == 1);

        await kiosk.Server.StopAsync();
        // With the server stopped the reachability check gives false rather than throwing.
        Assert.False(await AppHost.Sync.IsServerReachableAsync());
        var entry = await kiosk.PunchAsync("A1");

        // Waits until the send has failed and the entry has been deferred, which leaves nothing
        // due now.
        await Until(() => AppHost.Store.GetPending(DateTime.UtcNow).Count == 0);
        Assert.Equal(1, AppHost.Store.PendingCount());
        // The entry is due again within one sync interval plus a second; with the shipped 30
        // seconds that is 31 seconds from now.
        var due = DateTime.UtcNow.AddSeconds(AppHost.Settings.SyncIntervalSeconds + 1);
        Assert.Equal(entry.ClientId, Assert.Single(AppHost.Store.GetPending(due)).ClientId);
    }

    [Fact]
    public async Task Blocked_kiosk_is_told_once_and_sends_its_queue_after_a_new_activation()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();
        // Blocking the serial makes the stub refuse this kiosk's token with 401, although the
        // token is still known.
        using (var admin = await kiosk.AdminAsync())
            (await admin.PostAsync($"api/kiosk-serials/{Serial}/block", null)).EnsureSuccessStatusCode();
        // A refused token still means the server is there.
        Assert.True(await AppHost.Sync.IsServerReachableAsync());

        var blocked = 0;
        var cycles = 0;
        AppHost.Sync.KioskBlocked += () => Interlocked.Increment(ref blocked);
        AppHost.Sync.StatusChanged += (_, _) => Interlocked.Increment(ref cycles);
        AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), Ana, "Ana Souza", DateTime.UtcNow, null));
        _ = kiosk.RunSync();
        // The first cycle meets the block; Trigger forces a second one to show the block is not
        // reported again.
        await Until(() => cycles >= 1);
        AppHost.Sync.Trigger();
        await Until(() => cycles >= 2);
        Assert.Equal(1, blocked);
        // The refused entry stays in the queue for a later activation.
        Assert.Equal(1, AppHost.Store.PendingCount());

        // As MainWindow.HandleKioskBlockedAsync: stop, clear the token, activate, rebuild and sync again.
        AppHost.AppCts.Cancel();
        // Clearing the token also leaves the client without a company.
        AppHost.Api.ClearKioskToken();
        Assert.Null(AppHost.Api.CompanyId);
        // The stub refuses to activate a blocked serial with 400.
        await Assert.ThrowsAsync<HttpRequestException>(() => AppHost.Api.ActivateKioskAsync(Serial));
        // The old source was cancelled, and RunSync takes its token from AppHost.AppCts, so a new
        // one is needed first.
        AppHost.AppCts = new CancellationTokenSource();
        // Both serials belong to the seeded company, so the rebuilt store still holds the queued
        // entry, which is then sent as an Entrada.
        await kiosk.ActivateAsync(SecondSerial);
        _ = kiosk.RunSync();
        Assert.Equal(EntryType.Entrada, (await kiosk.NextResponseAsync())!.Type);
    }

    [Fact]
    public async Task Remote_enrollment_is_received_completed_and_cancelled()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();
        using var admin = await kiosk.AdminAsync();
        var claims = Channel.CreateUnbounded<FingerprintEnrollmentClaimDto>();
        // Subscribed before the loop starts so that no claim is missed.
        AppHost.Sync.FingerprintEnrollmentReceived += claim => claims.Writer.TryWrite(claim);
        _ = kiosk.RunSync();

        async Task<FingerprintEnrollmentClaimDto> CreateAndReceive(Guid employeeId)
        {
            // The stub creates the enrollment as Pending; the kiosk's loop claims it through the
            // next endpoint, which marks it InProgress under this kiosk's device id.
            using var created = await admin.PostAsJsonAsync("api/fingerprint-enrollments", new FingerprintEnrollmentCreateRequest(employeeId, 0));
            var status = await created.Content.ReadFromJsonAsync<FingerprintEnrollmentStatusDto>();
            var claim = await claims.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20));
            // The claim must be the enrollment just created and carry this kiosk's DeviceId, which
            // the later status and complete calls are checked against.
            Assert.Equal((status!.Id, AppHost.Settings.DeviceId), (claim.Id, claim.DeviceId));
            return claim;
        }

        var claim = await CreateAndReceive(Ana);
        // Three thumb and three index captures, as MainWindow.ProcessFingerprintEnrollmentAsync sends them.
        var six = new[] { "P1", "P2", "P3", "I1", "I2", "I3" }.Select(Touch).ToArray();
        // Each template has its own finger index, so the stub stores three under finger 0 and
        // three under finger 1, replacing only earlier templates of those two fingers.
        await AppHost.Api.CompleteFingerprintEnrollmentAsync(
            claim.Id, claim.DeviceId!, six, null, CancellationToken.None, [0, 0, 0, 1, 1, 1]);
        AppHost.Sync.RefreshTemplatesSoon();
        AppHost.Sync.FingerprintEnrollmentProcessed();
        // Six means every template from the completed enrollment reached the identifier.
        await Until(() => AppHost.Identifier.Count == 6);
        Assert.All(AppHost.Store.GetTemplates(), template => Assert.Equal(Ana, template.EmployeeId));

        var second = await CreateAndReceive(Bruno);
        (await admin.PostAsync($"api/fingerprint-enrollments/{second.Id}/cancel", null)).EnsureSuccessStatusCode();
        var cancelled = await AppHost.Api.GetFingerprintEnrollmentStatusAsync(second.Id, second.DeviceId!, CancellationToken.None);
        Assert.Equal("Cancelled", cancelled.Status);
        // Completing is only accepted while the enrollment is InProgress, so the cancelled one
        // gets 409, which the exception carries as its StatusCode.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => AppHost.Api.CompleteFingerprintEnrollmentAsync(
            second.Id, second.DeviceId!, six, null, CancellationToken.None, [0, 0, 0, 1, 1, 1]));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
    }

    [Fact]
    public async Task Admin_logs_in_lists_employees_and_enrolls_a_finger()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();

        // A wrong password gets 401 from the stub, which LoginAsync turns into this exception and
        // message.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => AppHost.Api.LoginAsync("admin", "errada"));
        Assert.Equal("Usuário ou senha inválidos.", wrong.Message);

        await AppHost.Api.LoginAsync("admin", "ponto@2026");
        var employees = await AppHost.Api.GetEmployeesAsync();
        // Only active employees are compared, in the seed's order.
        Assert.Equal(["Ana Souza", "Bruno Lima"], employees.Where(e => e.IsActive).Select(e => e.Name));
        await AppHost.Api.EnrollFingerprintBatchAsync(Bruno, [Touch("B1"), Touch("B2"), Touch("B3")], 1, CancellationToken.None);
        // FingerprintCount counts the stored templates, one for each of the three captures.
        Assert.Equal(3, (await AppHost.Api.GetEmployeesAsync()).Single(e => e.Id == Bruno).FingerprintCount);

        // The panel's check of a new capture against the gallery finds whose finger it is.
        var gallery = await AppHost.Api.GetFingerprintEnrollmentGalleryAsync(CancellationToken.None);
        var candidates = gallery.Select(g => Convert.FromBase64String(g.TemplateBase64)).ToArray();
        // IdentifyEnrolled gives an index into candidates, which lines up with the gallery because
        // candidates are built from it in order.
        Assert.Equal(Bruno, gallery[AppHost.Reader.IdentifyEnrolled(Touch("B2"), candidates)].EmployeeId);

        // Closing the panel logs out: the kiosk token is no admin session.
        AppHost.Api.Logout();
        // The employee list is in the admin group, so the request is refused with 401 once the
        // admin token is gone.
        await Assert.ThrowsAsync<HttpRequestException>(() => AppHost.Api.GetEmployeesAsync());
    }

    [Fact]
    public async Task Photo_request_reaches_the_server_with_the_employee_suggested()
    {
        await using var kiosk = await StartAsync();
        await kiosk.ActivateAsync();

        // Any non-empty Base64 photo makes HasPhoto true on the server's side.
        await AppHost.Api.SubmitPhotoRequestAsync(new SubmitPhotoPunchRequest(
            Guid.NewGuid(), AnaCpf, DateTime.UtcNow, Convert.ToBase64String([0xFF, 0xD8, 0xFF, 0xD9]), AppHost.Settings.DeviceId),
            CancellationToken.None);

        using var admin = await kiosk.AdminAsync();
        // The stub keeps one request for each ClientId, so exactly one is listed.
        var request = Assert.Single((await admin.GetFromJsonAsync<List<PhotoPunchReviewDto>>("api/photo-requests"))!);
        // The suggested employee is the seeded one whose CPF equals the request's, so the Ana CPF
        // suggests Ana.
        Assert.Equal((AnaCpf, Ana, true, AppHost.Settings.DeviceId), (request.Cpf, request.SuggestedEmployeeId, request.HasPhoto, request.DeviceId));
    }
}

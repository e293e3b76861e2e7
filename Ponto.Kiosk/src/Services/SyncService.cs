using System.Net.Http;
using System.Text.Json;
using Ponto.Shared;

namespace Ponto.Kiosk.Services;

/// <summary>Snapshot em memória de um bate-ponto aguardando envio ao servidor.</summary>
/// <param name="ClientId">GUID/idempotency key — é a chave do cache local e do POST.</param>
/// <param name="EmployeeId">Funcionário identificado pelo toque biométrico.</param>
/// <param name="EmployeeName">Nome do funcionário identificado.</param>
/// <param name="TimestampUtc">Momento do bate-ponto em UTC.</param>
/// <param name="Photo">Bytes da foto, se houver.</param>
public sealed record PendingEntry(
    Guid ClientId,
    Guid EmployeeId,
    string EmployeeName,
    DateTime TimestampUtc,
    byte[]? Photo);

/// <summary>
/// Background sync loop: sends queued clock entries, refreshes templates with a 3-minute throttle,
/// and hands remote enrollment requests to the UI one at a time.
/// </summary>
public sealed class SyncService
{
    private readonly LocalStore _store;
    private readonly ApiClient _api;
    private readonly KioskSettings _settings;
    /// <summary>
    /// Max count 1 coalesces many Trigger calls into a single wake-up; extra releases are dropped.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    // Os templates são atualizados quando forçados ou, no máximo, a cada 3min.
    private volatile bool _forceTemplates = true;
    private DateTime _lastTemplates = DateTime.MinValue;

    public event Action<string, bool>? StatusChanged;
    public event Action? TemplatesChanged;
    public event Action<PendingEntry, DeviceEntryResponse?>? EntryProcessed;
    public event Action<FingerprintEnrollmentClaimDto>? FingerprintEnrollmentReceived;
    public event Action? KioskBlocked;

    // Um pedido de cadastro de digital por vez: enquanto está aberto, nenhum outro é
    // buscado e os templates não são redistribuídos.
    private volatile bool _enrollmentInProgress;
    /// <summary>
    /// 0 until the first 401/403; NotifyBlocked flips it to 1 so KioskBlocked fires at most once.
    /// </summary>
    private int _blocked;

    public SyncService(LocalStore store, ApiClient api, KioskSettings settings)
    { _store = store; _api = api; _settings = settings; }

    /// <summary>Chamada pela UI após gravar uma entrada: acorda o ciclo de envio.</summary>
    public void Trigger()
    {
        // A full semaphore means a wake-up is already pending, so the extra release is safely
        // ignored.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Desarma a trava de 3min dos templates e acorda o ciclo.</summary>
    public void RefreshTemplatesSoon()
    {
        _forceTemplates = true;
        Trigger();
    }

    /// <summary>Chamada ao fim de um cadastro de digital: libera o próximo pedido e acorda o ciclo.</summary>
    public void FingerprintEnrollmentProcessed()
    {
        _enrollmentInProgress = false;
        Trigger();
    }

    /// <summary>
    /// The ping answering with any status counts as reachable, since a refused token is a block the
    /// sync loop handles; no answer or a timeout does not.
    /// </summary>
    public async Task<bool> IsServerReachableAsync()
    {
        try { await _api.ValidateKioskAsync(); return true; }
        catch (HttpRequestException ex) when (ex.StatusCode is not null) { return true; }
        catch (HttpRequestException) { return false; }
        catch (TaskCanceledException) { return false; }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The enrollment poller runs in parallel on its own 5s cadence, independent of the sync
        // wait below.
        _ = Task.Run(() => PollFingerprintEnrollmentsAsync(ct), ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                int sent = 0;
                // Only entries due at or before now come back, so entries deferred by
                // MarkRetryable wait their turn.
                foreach (var p in _store.GetPending(DateTime.UtcNow))
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        var resp = await _api.PostEntryAsync(new DeviceEntryRequest(p.ClientId, p.EmployeeId,
                            p.TimestampUtc, p.Photo is null ? "" : Convert.ToBase64String(p.Photo), _settings.DeviceId), ct);
                        _store.MarkSynced(p.ClientId);
                        EntryProcessed?.Invoke(p, resp);
                        sent++;
                    }
                    catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
                    {
                        // A 409 means the server already has this ClientId, so the entry counts as
                        // delivered and leaves the queue.
                        _store.MarkSynced(p.ClientId);   // duplicidade = ok
                    }
                    catch (HttpRequestException ex) when
                        (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                         ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        NotifyBlocked();
                        // Credentials are rejected; trying the remaining entries would fail the
                        // same way.
                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        // Defer this entry one sync interval. A network failure stops the batch,
                        // since the rest would fail too; a refusal of this entry alone does not.
                        _store.MarkRetryable(
                            p.ClientId, DateTime.UtcNow.AddSeconds(_settings.SyncIntervalSeconds));
                        if (ex.StatusCode is null) break;
                    }
                }
                if (sent > 0) StatusChanged?.Invoke($"{sent} ponto(s) sincronizado(s).", true);

                // Templates com a trava de tempo; nunca durante um cadastro.
                if (!_enrollmentInProgress &&
                    (_forceTemplates || DateTime.UtcNow - _lastTemplates > TimeSpan.FromMinutes(3)))
                {
                    // The flag is reset before the download, so a refresh asked for during it is
                    // kept; a failure sets it again, so the refresh is retried on the next cycle.
                    _forceTemplates = false;
                    try { _store.ReplaceTemplates(await _api.GetTemplatesAsync(ct)); }
                    catch (Exception) { _forceTemplates = true; throw; }
                    _lastTemplates = DateTime.UtcNow;
                    TemplatesChanged?.Invoke();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                StatusChanged?.Invoke("Servidor indisponível; tentando novamente.", false);
            }

            // Waits for a Trigger or the sync interval, whichever comes first.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(_settings.SyncIntervalSeconds), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Busca pedidos de cadastro de digital no servidor, um por vez, e os entrega à UI.
    /// </summary>
    private async Task PollFingerprintEnrollmentsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
            catch (OperationCanceledException) { break; }
            if (ct.IsCancellationRequested) break;
            // While an enrollment is open no new claim is requested;
            // FingerprintEnrollmentProcessed clears the flag.
            if (_enrollmentInProgress) continue;

            FingerprintEnrollmentClaimDto? claim;
            try { claim = await _api.GetPendingFingerprintEnrollmentAsync(_settings.DeviceId, ct); }
            catch (HttpRequestException ex) when (ex.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                                       or System.Net.HttpStatusCode.Forbidden)
            { NotifyBlocked(); continue; }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            { continue; }
            if (claim == null) continue;

            // Set before raising the event so the sync loop stops replacing templates during
            // enrollment.
            _enrollmentInProgress = true;
            try { FingerprintEnrollmentReceived?.Invoke(claim); }
            catch (Exception)
            { _enrollmentInProgress = false; }
        }
    }

    private void NotifyBlocked()
    {
        if (Interlocked.Exchange(ref _blocked, 1) == 0) KioskBlocked?.Invoke();
    }
}

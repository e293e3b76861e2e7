/*
 * Runs a fingerprint time-clock screen. A scan loop reads a finger, identifies the employee, takes
 * a camera photo and queues a pending entry, and the sync service later reports the server's
 * answer through events. Enrollment requests from sync, the admin window and the photo-request
 * dialog share one modal flag: the holder stops the scan loop first, then hands control back
 * through StartScan or a deferred enrollment. A block event cancels the app-wide token, waits for
 * the sync and enrollment tasks, reruns activation and rebuilds the store and sync service before
 * scanning again. Background work updates the screen only through ShowStatus and
 * ShowEnrollmentProgress, which post to the Dispatcher.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ponto.Kiosk.Fingerprint;
using Ponto.Kiosk.Services;
using Ponto.Shared;

namespace Ponto.Kiosk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Multiplied by the finger count this gives six captures. That matches the six indicator
    /// ellipses, the progress total and the full-enrollment check in
    /// ProcessFingerprintEnrollmentAsync.
    /// </summary>
    private const int CapturesPerFinger = 3;
    /// <summary>
    /// Failed tries allowed for one capture before the whole enrollment stops with captureError
    /// set.
    /// </summary>
    private const int EnrollmentCaptureAttempts = 3;
    /// <summary>
    /// The array position is the finger index passed to Reader.EnrollAsync and reported to the
    /// server in capturedFingerIndices: thumb is 0 and index finger is 1.
    /// </summary>
    private static readonly string[] EnrollmentFingerNames = ["Polegar", "Indicador"];

    /// <summary>
    /// Non-null from StartScan until StopScanAsync resets it; StartScan treats a non-null value as
    /// "loop already running".
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private Task? _scanTask;
    /// <summary>
    /// Kept so the block handler can await the old sync loop before replacing AppHost.Sync.
    /// </summary>
    private Task? _syncTask;
    /// <summary>
    /// Awaited by the block handler; replaced when a deferred request is picked up.
    /// </summary>
    private Task? _fingerprintEnrollmentTask;
    /// <summary>
    /// True while an enrollment, the admin window or the photo dialog owns the reader; in that
    /// state StartScan does nothing and incoming enrollment requests are deferred.
    /// </summary>
    private bool _modalOperationActive;
    /// <summary>
    /// Stops repeated block events from reentering, and stops a finishing enrollment from
    /// restarting the scan or a deferred job during reactivation.
    /// </summary>
    private bool _activationInProgress;
    /// <summary>
    /// A single slot: a request arriving while another is already deferred replaces it.
    /// </summary>
    private FingerprintEnrollmentClaimDto? _deferredFingerprintEnrollment;
    /// <summary>
    /// Ordered like the captures, first three thumb then three index; indicator i turns green once
    /// i &lt; completedCaptures.
    /// </summary>
    private Ellipse[] _enrollmentCaptureIndicators = [];
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow()
    {
        InitializeComponent();
        // When no company name is stored, the label keeps its markup text.
        var company = KioskCredentialStore.ReadCompanyName();
        if (!string.IsNullOrWhiteSpace(company)) CompanyNameText.Text = $"Razão Social: {company}";
        _enrollmentCaptureIndicators =
        [
            ThumbCapture1, ThumbCapture2, ThumbCapture3,
            IndexCapture1, IndexCapture2, IndexCapture3
        ];
        // Clock, camera, sync and scan start in OnLoaded rather than here.
        Loaded += OnLoaded;
        // Closing only cancels the scan token; it does not wait for the loop to end.
        Closing += (_, _) => _scanCts?.Cancel();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _clock.Tick += (_, _) => UpdateClock();
        _clock.Start();
        UpdateClock();

        // The simulated reader gets a text box fed to SimTouch_Click instead of the reader panel.
        SimPanel.Visibility = AppHost.Reader.IsSimulated ? Visibility.Visible : Visibility.Collapsed;
        ReaderPanel.Visibility = AppHost.Reader.IsSimulated ? Visibility.Collapsed : Visibility.Visible;

        // Camera — bridge capture thread → UI thread via Dispatcher
        AppHost.Camera.FrameReady += bmp => Dispatcher.InvokeAsync(() => CameraImage.Source = bmp);
        // A camera that fails to start does not stop punching; the status text says entries go
        // without a photo and appends StartupError when present.
        if (!AppHost.Camera.Start(AppHost.Settings.CameraIndex))
            CameraStatus.Text = $"Câmera indisponível.\nO ponto será registrado sem foto.{(AppHost.Camera.StartupError is { } error ? $"\n{error}" : "")}";

        ConfigureSync();
        StartScan();
    }

    private void ConfigureSync()
    {
        // Handlers attach to whichever SyncService is current; after reactivation a new instance
        // is built and this method runs again for it.
        var sync = AppHost.Sync;
        // The event may be raised off the UI thread, so control updates are marshalled.
        sync.StatusChanged += (text, online) => Dispatcher.InvokeAsync(() =>
        {
            ConnText.Text = text;
            ConnText.Foreground = online ? Brushes.LightGreen : Brushes.Orange;
            ConnectionDot.Fill = online ? Brushes.LightGreen : Brushes.Orange;
        });
        // Runs on the raising thread; only ShowStatus touches the UI, and it marshals itself.
        sync.EntryProcessed += (entry, response) =>
        {
            var employee = AppHost.Identifier.FindEmployee(entry.EmployeeId);
            // Without a local employee record, the name stored in the pending entry is shown
            // instead of the full schedule line.
            var person = employee is null
                ? entry.EmployeeName
                : $"{employee.Name} • Matrícula {employee.Registration}\nJornada {employee.WorkStart}–{employee.WorkEnd}{(employee.BreakMinutes > 0 ? $" • Intervalo {employee.BreakMinutes} min" : " • Sem intervalo")}";
            // Prefers the server's local timestamp and otherwise converts the UTC one to this
            // machine's time; null when there is no response, which the null branch below never
            // shows.
            var time = response?.TimestampLocal?.ToString("HH:mm:ss")
                       ?? response?.TimestampUtc.ToLocalTime().ToString("HH:mm:ss");
            // Three cases: Rejected shows the server message or a default "shift already ended"
            // text; no response means the server refused it; otherwise the entry type and time are
            // confirmed. Only the last one is shown green.
            var text = response?.Rejected == true
                ? response.Message ?? $"{response.EmployeeName} já encerrou seu expediente, converse com o(a) Gerente!"
                : response is null
                    ? $"{person}\nO servidor recusou o registro. Procure o administrador."
                    : $"{person}\n{EntryTypeName(response.Type)} confirmado às {time}";
            ShowStatus(text, response is { Rejected: false });
        };
        // Identifier.Reload is called directly on the raising thread.
        sync.TemplatesChanged += AppHost.Identifier.Reload;
        sync.FingerprintEnrollmentReceived += request => Dispatcher.InvokeAsync(
            () => ReceiveFingerprintEnrollment(request));
        // The returned task is not awaited; _activationInProgress guards against a second block
        // event.
        sync.KioskBlocked += () => Dispatcher.InvokeAsync(() => HandleKioskBlockedAsync());
        // Tied to the app-wide token, which the block handler cancels to end this loop.
        _syncTask = sync.RunAsync(AppHost.AppCts.Token);
    }

    private async Task HandleKioskBlockedAsync()
    {
        if (_activationInProgress) return;
        _activationInProgress = true;
        // The scan stops first so no punch is queued into the store that is about to be replaced.
        await StopScanAsync();
        // Kept because AppHost.AppCts is replaced after activation; it is disposed only once the
        // dialog succeeds.
        var previousCancellation = AppHost.AppCts;
        // Cancelling ends the sync loop and, through linked tokens, any enrollment and its status
        // monitor; both tasks swallow that cancellation, so the awaits below complete.
        previousCancellation.Cancel();
        if (_fingerprintEnrollmentTask is not null) await _fingerprintEnrollmentTask;
        if (_syncTask is not null) await _syncTask;
        // The blocked binding's token is cleared before the activation dialog asks for a new
        // serial.
        AppHost.Api.ClearKioskToken();
        ShowStatus("Quiosque bloqueado pelo administrador.\nInforme um novo serial para vincular este equipamento.",
            false);
        var activation = new ActivationWindow(
            "Este serial foi bloqueado ou a empresa está inativa. Informe um novo serial.") { Owner = this };
        // Closing or cancelling activation shuts the application down.
        if (activation.ShowDialog() != true)
        {
            Application.Current.Shutdown();
            return;
        }

        previousCancellation.Dispose();
        AppHost.AppCts = new CancellationTokenSource();
        // The new store is keyed by the company ID set during activation; it throws if activation
        // left none.
        AppHost.Store = new LocalStore(AppHost.Api.CompanyId ??
                                       throw new InvalidOperationException(
                                           "O quiosque não está vinculado a uma empresa."));
        // Runs after the store swap, and before the new SyncService is built on that store.
        AppHost.Identifier.Reload();
        AppHost.Sync = new SyncService(AppHost.Store, AppHost.Api, AppHost.Settings);
        // A block can arrive while a dialog or enrollment held the modal flag; it is cleared here
        // so StartScan is not refused, and a request deferred for the old binding is dropped.
        _modalOperationActive = false;
        _deferredFingerprintEnrollment = null;
        // Re-attaches every handler to the new sync instance and starts its loop on the new token.
        ConfigureSync();
        // Cleared before StartScan so enrollments ending from now on follow their normal path.
        _activationInProgress = false;
        StartScan();
    }

    private void UpdateClock()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        // Day and month names follow the current culture; 'de' is a quoted literal.
        DateText.Text = DateTime.Now.ToString("dddd, d 'de' MMMM 'de' yyyy");
    }

    private void StartScan()
    {
        // A scan already running (restarted by a reactivation while a dialog was open) is kept.
        if (_modalOperationActive || _scanCts is not null) return;
        _scanCts = new CancellationTokenSource();
        _scanTask = ScanLoopAsync(_scanCts.Token);
    }

    /// <summary>
    /// Safe to call when nothing runs; the loop catches its own cancellation, so the await does not
    /// throw, and the reader is free once it returns.
    /// </summary>
    private async Task StopScanAsync()
    {
        _scanCts?.Cancel();
        if (_scanTask is not null) await _scanTask;
        _scanCts?.Dispose();
        _scanCts = null;
        _scanTask = null;
    }

    /// <summary>
    /// Called through the Dispatcher, so the flag check and set run on the UI thread alongside the
    /// dialog handlers.
    /// </summary>
    private void ReceiveFingerprintEnrollment(FingerprintEnrollmentClaimDto request)
    {
        if (_modalOperationActive)
        {
            _deferredFingerprintEnrollment = request;
            return;
        }

        _modalOperationActive = true;
        // The flag is set before the job starts, so a dialog opened meanwhile is refused.
        _fingerprintEnrollmentTask = ProcessFingerprintEnrollmentAsync(request);
    }

    /// <summary>
    /// Captura três leituras do polegar e três do indicador, com até três tentativas por captura.
    /// Digital já cadastrada para outro colaborador é recusada antes de ser aceita.
    /// </summary>
    private async Task ProcessFingerprintEnrollmentAsync(FingerprintEnrollmentClaimDto request)
    {
        // The two lists grow together: capturedFingerIndices[i] is the finger of templates[i].
        var templates = new List<byte[]>(EnrollmentFingerNames.Length * CapturesPerFinger);
        var capturedFingerIndices = new List<int>(EnrollmentFingerNames.Length * CapturesPerFinger);
        string? captureError = null;
        var cancelledByAdmin = false;
        try
        {
            // The enrollment takes the reader from the scan loop.
            await StopScanAsync();
            ShowStatus($"Cadastro de {request.EmployeeName} iniciado.\nSerão feitas três capturas do polegar e três do indicador.");
            ShowEnrollmentProgress(request.EmployeeName, 0, 0, 1, "Posicione o polegar no leitor.");
            // jobCts can be cancelled by the monitor when the admin cancels, without touching the
            // app token; monitorCts only stops the polling. Both follow the app token.
            using var jobCts = CancellationTokenSource.CreateLinkedTokenSource(AppHost.AppCts.Token);
            using var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(AppHost.AppCts.Token);
            // Polls the request status every two seconds alongside the capture loops.
            var monitor = MonitorFingerprintEnrollmentCancellationAsync(request, jobCts, monitorCts.Token);
            // App cancellation propagates to the outer catch, which swallows it. Job cancellation
            // means the monitor saw an admin cancel. Any other error becomes captureError.
            try
            {
                var completedCaptures = 0;
                for (var fingerIndex = 0; fingerIndex < EnrollmentFingerNames.Length; fingerIndex++)
                {
                    var fingerName = EnrollmentFingerNames[fingerIndex];
                    for (var captureNumber = 1; captureNumber <= CapturesPerFinger; captureNumber++)
                    {
                        var captured = false;
                        string? lastError = null;
                        // The loop leaves early on success; after three failures captured stays
                        // false.
                        for (var attempt = 1; attempt <= EnrollmentCaptureAttempts && !captured; attempt++)
                        {
                            ShowEnrollmentProgress(request.EmployeeName, completedCaptures, fingerIndex, captureNumber,
                                $"Posicione o {fingerName.ToLowerInvariant()} no leitor. Retire o dedo após a captura.");
                            ShowStatus($"{request.EmployeeName}\n{fingerName} — captura {captureNumber} de {CapturesPerFinger}.\nPosicione o dedo no leitor.");
                            // Gives each attempt a 90-second timeout; because it is linked, a
                            // timeout can be told apart from job cancellation by checking jobCts.
                            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(jobCts.Token);
                            attemptCts.CancelAfter(TimeSpan.FromSeconds(90));
                            // Created on the UI context, so reader messages are reported back
                            // there.
                            var progress = new Progress<string>(message =>
                            {
                                ShowStatus($"{request.EmployeeName}\n{fingerName} — captura {captureNumber} de {CapturesPerFinger}\n{message}");
                                ShowEnrollmentProgress(request.EmployeeName, completedCaptures, fingerIndex, captureNumber, message);
                            });
                            // Job cancellation is rethrown to end the enrollment, an attempt
                            // timeout becomes a retryable message, and any other error, including
                            // a duplicate finger, uses its message for the retry.
                            try
                            {
                                var template = await AppHost.Reader.EnrollAsync(fingerIndex, progress, attemptCts.Token);
                                // The gallery is fetched again on each attempt using the job
                                // token, not the attempt timeout.
                                var gallery = await AppHost.Api.GetFingerprintEnrollmentGalleryAsync(jobCts.Token);
                                var candidateTemplates = gallery.Select(candidate => Convert.FromBase64String(candidate.TemplateBase64)).ToArray();
                                // Returns an index into candidateTemplates, negative when there is
                                // no match; the array follows gallery order, so the index maps
                                // back to the employee.
                                var localMatch = AppHost.Reader.IdentifyEnrolled(template, candidateTemplates);
                                // A match to the same employee is accepted as a recapture.
                                if (localMatch >= 0 && gallery[localMatch].EmployeeId != request.EmployeeId)
                                    throw new InvalidOperationException("Esta digital já está cadastrada para outro colaborador. Reposicione o dedo e tente novamente.");
                                templates.Add(template);
                                capturedFingerIndices.Add(fingerIndex);
                                completedCaptures++;
                                captured = true;
                                ShowEnrollmentProgress(request.EmployeeName, completedCaptures, fingerIndex, captureNumber,
                                    $"{fingerName}: captura {captureNumber} concluída. Retire e posicione o dedo novamente.");
                                ShowStatus($"{request.EmployeeName}\n{fingerName}: captura {captureNumber} de {CapturesPerFinger} concluída.",
                                    ok: true);
                            }
                            catch (OperationCanceledException) when (jobCts.IsCancellationRequested) { throw; }
                            catch (OperationCanceledException) { lastError = "A leitura não foi concluída em 90 segundos."; }
                            catch (Exception ex) { lastError = ex.Message; }

                            if (!captured)
                            {
                                // For example, a failed attempt 1 appends " Tentativa 2 de 3.";
                                // attempt 3 adds nothing.
                                ShowEnrollmentProgress(request.EmployeeName, completedCaptures, fingerIndex, captureNumber,
                                    lastError + (attempt < EnrollmentCaptureAttempts ? $" Tentativa {attempt + 1} de {EnrollmentCaptureAttempts}." : string.Empty));
                                ShowStatus($"{request.EmployeeName}\nNão foi possível concluir a captura {captureNumber} de {CapturesPerFinger} do {fingerName}.\n{lastError}",
                                    ok: false);
                                if (attempt < EnrollmentCaptureAttempts)
                                    await Task.Delay(TimeSpan.FromMilliseconds(500), jobCts.Token);
                            }
                        }
                        if (!captured)
                        {
                            // Ends both loops while keeping the templates captured so far.
                            captureError = $"Não foi possível concluir a captura {captureNumber} de {CapturesPerFinger} do {fingerName} após três tentativas.";
                            break;
                        }
                        // Pause between successful captures so the finger can be lifted and placed
                        // again.
                        await Task.Delay(TimeSpan.FromMilliseconds(700), jobCts.Token);
                    }
                    if (captureError is not null) break;
                }
            }
            catch (OperationCanceledException) when (AppHost.AppCts.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) { captureError = "Solicitação cancelada pelo administrador."; cancelledByAdmin = true; }
            catch (Exception ex) { captureError = ex.Message; }
            finally
            {
                // Stops polling, then awaits the monitor to learn whether it saw Cancelled; the
                // cancellation thrown by its stopped delay is swallowed.
                monitorCts.Cancel();
                // An admin cancel seen by the monitor overrides the outcome, even when every
                // capture had already finished.
                try { if (await monitor) { captureError = "Solicitação cancelada pelo administrador."; cancelledByAdmin = true; } }
                catch (OperationCanceledException) when (monitorCts.IsCancellationRequested) { }
            }
        }
        catch (OperationCanceledException) when (AppHost.AppCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            captureError = ex.Message;
        }

        try
        {
            // On app cancellation nothing is reported to the server; the finally still runs.
            if (AppHost.AppCts.IsCancellationRequested) return;
            if (captureError is not null)
            {
                // Admin cancellation sends no completion call.
                if (cancelledByAdmin)
                {
                    ShowStatus($"Cadastro de {request.EmployeeName} cancelado pelo administrador.", ok: false);
                    return;
                }
                // Partial result, for example three thumb captures and then three failed attempts
                // on the index finger: three templates go up with indices [0,0,0] and no error
                // text.
                if (templates.Count > 0)
                {
                    await AppHost.Api.CompleteFingerprintEnrollmentAsync(
                        request.Id, request.DeviceId, templates, null, AppHost.AppCts.Token, capturedFingerIndices);
                    AppHost.Sync.RefreshTemplatesSoon();
                    ShowEnrollmentProgress(request.EmployeeName, templates.Count, 1, CapturesPerFinger,
                        $"Cadastro parcial: {templates.Count} captura(s) salva(s).");
                    ShowStatus($"Cadastro parcial de {request.EmployeeName}: {templates.Count} captura(s) salva(s).\n{captureError}",
                        ok: false);
                    await Task.Delay(TimeSpan.FromSeconds(3), AppHost.AppCts.Token);
                    return;
                }
                // No usable capture: the failure text goes to the server without templates.
                await AppHost.Api.CompleteFingerprintEnrollmentAsync(
                    request.Id, request.DeviceId, null, captureError, AppHost.AppCts.Token, null);
                ShowStatus($"Cadastro de {request.EmployeeName} não concluído.\n{captureError}", ok: false);
                return;
            }
            // All six captures present and no error: full completion.
            if (templates.Count == EnrollmentFingerNames.Length * CapturesPerFinger)
            {
                await AppHost.Api.CompleteFingerprintEnrollmentAsync(
                    request.Id, request.DeviceId, templates, null, AppHost.AppCts.Token, capturedFingerIndices);
                AppHost.Sync.RefreshTemplatesSoon();
                ShowEnrollmentProgress(request.EmployeeName, templates.Count, 1, CapturesPerFinger, "Cadastro concluído.");
                ShowStatus($"Polegar e indicador de {request.EmployeeName} cadastrados com três capturas cada.", ok: true);
                await Task.Delay(TimeSpan.FromSeconds(3), AppHost.AppCts.Token);
                return;
            }
            // Catches the case of ending without an error and with fewer than six templates; the
            // catch below shows the exception.
            if (captureError is null)
                throw new InvalidOperationException("O cadastro terminou sem completar as seis capturas necessárias.");
        }
        catch (Exception ex)
        {
            // Also shows any failure from the completion call or the template refresh.
            ShowStatus($"Não foi possível confirmar o cadastro de {request.EmployeeName} no servidor.\n{ex.Message}", ok: false);
        }
        finally
        {
            // Runs on every exit path, including app cancellation.
            AppHost.Sync.FingerprintEnrollmentProcessed();
            // Three outcomes: a deferred request starts while the modal flag stays held; with
            // nothing deferred the flag is released and scanning resumes; during reactivation or
            // app shutdown only the task field is cleared, and the block handler restarts
            // scanning.
            if (!_activationInProgress && !AppHost.AppCts.IsCancellationRequested &&
                _deferredFingerprintEnrollment is { } deferred)
            {
                _deferredFingerprintEnrollment = null;
                _fingerprintEnrollmentTask = ProcessFingerprintEnrollmentAsync(deferred);
            }
            else if (!_activationInProgress && !AppHost.AppCts.IsCancellationRequested)
            {
                _fingerprintEnrollmentTask = null;
                _modalOperationActive = false;
                StartScan();
            }
            else
            {
                _fingerprintEnrollmentTask = null;
            }
        }
    }

    /// <summary>
    /// Returns true only after the server reports Cancelled and captureCts has been cancelled. It
    /// returns false on Completed or Failed, or when ct ends. Network errors and timeouts not
    /// caused by ct show a status and are retried after two seconds.
    /// </summary>
    private async Task<bool> MonitorFingerprintEnrollmentCancellationAsync(FingerprintEnrollmentClaimDto request, CancellationTokenSource captureCts, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var status = await AppHost.Api.GetFingerprintEnrollmentStatusAsync(request.Id, request.DeviceId, ct);
                // The status strings are compared exactly.
                if (status.Status == "Cancelled")
                {
                    captureCts.Cancel();
                    return true;
                }
                if (status.Status is "Completed" or "Failed")
                    return false;
            }
            catch (HttpRequestException ex)
            {
                ShowStatus($"{request.EmployeeName}\nSem comunicação com o painel; reconectando para manter o cadastro ativo.\n{ex.Message}",
                    ok: false);
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                ShowStatus($"{request.EmployeeName}\nO painel demorou para responder. Tentando novamente.\n{ex.Message}",
                    ok: false);
            }
            // Throws OperationCanceledException once ct is cancelled; the caller swallows it.
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        return false;
    }

    /// <summary>
    /// Each pass restores the normal layout, which undoes the enlarged enrollment layout, and then
    /// waits for a finger.
    /// </summary>
    private async Task ScanLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                EnrollmentProgressPanel.Visibility = Visibility.Collapsed;
                MainContentPanel.Padding = new Thickness(38);
                ClockText.FontSize = 112;
                DateText.FontSize = 22;
                DateText.Margin = new Thickness(2, 0, 0, 36);
                ShowStatus("Posicione o dedo no leitor");
                // Blocks until a finger is read or ct is cancelled.
                var template = await AppHost.Reader.ReadAsync(ct);
                // A null result means no enrolled template matched.
                var employee = AppHost.Identifier.Identify(template);
                if (employee is null)
                {
                    ShowStatus("Digital não reconhecida.\nTente novamente.", ok: false);
                    await Task.Delay(2500, ct);
                    continue;
                }

                // The entry is stored locally with a new GUID, the UTC time and the photo before
                // sync is triggered; the server's confirmation comes back later through
                // EntryProcessed.
                var photo = AppHost.Camera.CaptureJpeg();
                AppHost.Store.AddPending(new PendingEntry(Guid.NewGuid(), employee.EmployeeId, employee.Name, DateTime.UtcNow, photo));
                ShowStatus($"{employee.Name} • Matrícula {employee.Registration}\nJornada {employee.WorkStart}–{employee.WorkEnd}{(employee.BreakMinutes > 0 ? $" • Intervalo {employee.BreakMinutes} min" : " • Sem intervalo")}\nRegistro salvo localmente; aguardando confirmação.");
                AppHost.Sync.Trigger();
                // Keeps the pending message visible before the next read.
                await Task.Delay(3000, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Reader errors do not end the loop; a cancellation during the pause does.
                ShowStatus("Erro no leitor: " + ex.Message, ok: false);
                try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// Posted to the Dispatcher, so it can be called from any thread. fingerIndex indexes
    /// EnrollmentFingerNames, so it must be 0 or 1. For example, completedCaptures 4 lights
    /// indicators 0–3: three thumb and one index.
    /// </summary>
    private void ShowEnrollmentProgress(string employeeName, int completedCaptures, int fingerIndex, int captureNumber,
        string instruction)
    {
        Dispatcher.InvokeAsync(() =>
        {
            MainContentPanel.Padding = new Thickness(24);
            ClockText.FontSize = 80;
            DateText.FontSize = 18;
            DateText.Margin = new Thickness(2, 0, 0, 8);
            EnrollmentProgressPanel.Visibility = Visibility.Visible;
            EnrollmentProgressText.Text = $"{employeeName} · {completedCaptures} de {EnrollmentFingerNames.Length * CapturesPerFinger} capturas";
            EnrollmentProgressBar.Value = completedCaptures;
            // At six completed captures only the instruction is shown, without the finger and
            // capture prefix.
            EnrollmentCaptureText.Text = completedCaptures == EnrollmentFingerNames.Length * CapturesPerFinger
                ? instruction
                : $"{EnrollmentFingerNames[fingerIndex]} — captura {captureNumber} de {CapturesPerFinger}. {instruction}";
            var done = Brushes.LightGreen;
            // A new pending brush is created on each call.
            var pending = new SolidColorBrush(Color.FromRgb(0x43, 0x51, 0x6A));
            for (var index = 0; index < _enrollmentCaptureIndicators.Length; index++)
                _enrollmentCaptureIndicators[index].Fill = index < completedCaptures ? done : pending;
        });
    }

    private void ShowStatus(string text, bool? ok = null)
    {
        Dispatcher.InvokeAsync(() =>
        {
            StatusText.Text = text;
            // The icon appears only when the text exactly equals the scan loop's idle prompt.
            FingerprintPromptIcon.Visibility = text == "Posicione o dedo no leitor" ? Visibility.Visible : Visibility.Collapsed;
            // null shows neutral white, true green and false salmon.
            StatusText.Foreground = ok is null ? Brushes.White
                : ok == true ? Brushes.LightGreen : Brushes.Salmon;
        });
    }

    /// <summary>
    /// Any entry type not listed gets a generic label.
    /// </summary>
    private static string EntryTypeName(EntryType type) => type switch
    {
        EntryType.SaidaIntervalo => "Saída para intervalo",
        EntryType.RetornoIntervalo => "Retorno do intervalo",
        EntryType.Saida => "Saída",
        EntryType.Entrada => "Entrada",
        _ => "Batida"
    };

    private void SimTouch_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the reader is the simulated one.
        if (AppHost.Reader is SimulatedFingerprintReader s)
        {
            s.SubmitSimulatedTouch(SimCode.Text);
            SimCode.Clear();
        }
    }

    private void SimCode_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the simulated code like the button.
        if (e.Key == Key.Enter)
            SimTouch_Click(sender, e);
    }

    /// <summary>
    /// Refused while another modal operation holds the flag; the scan is stopped before the dialog
    /// takes focus.
    /// </summary>
    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Shift+A → admin panel
        if (e.Key == Key.A && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            if (_modalOperationActive) return;
            _modalOperationActive = true;
            await StopScanAsync();
            // finally brings back scanning or a deferred enrollment even if the dialog throws.
            try { new AdminWindow { Owner = this }.ShowDialog(); }
            finally { ResumeScanningOrEnrollment(); }
        }
    }

    private async void PhotoRequest_Click(object sender, RoutedEventArgs e)
    {
        if (_modalOperationActive) return;
        _modalOperationActive = true;
        await StopScanAsync();
        // Same flag and stop-scan sequence as the admin shortcut.
        try { new PhotoRequestWindow { Owner = this }.ShowDialog(); }
        finally { ResumeScanningOrEnrollment(); }
    }

    /// <summary>
    /// A deferred enrollment takes over the modal flag without releasing it; otherwise the flag is
    /// released and scanning restarts.
    /// </summary>
    private void ResumeScanningOrEnrollment()
    {
        if (_deferredFingerprintEnrollment is { } request)
        {
            _deferredFingerprintEnrollment = null;
            _fingerprintEnrollmentTask = ProcessFingerprintEnrollmentAsync(request);
            return;
        }
        _modalOperationActive = false;
        StartScan();
    }
}

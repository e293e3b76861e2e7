/*
 * Fingerprint enrollment screen that opens only after an admin login through AppHost.Api. A
 * successful login reveals the main panel and loads the active employees. Choosing an employee and
 * one of two fingers enables enrollment, which takes three captures from AppHost.Reader. Each
 * capture is matched against the server's enrollment gallery so that a finger already belonging to
 * another employee is refused. The captures are then sent to the server in one batch, and the sync
 * service is told to refresh its templates. Closing the window always logs out; with a simulated
 * reader, a panel feeds touches by typed code.
 */
using System.Windows;
using System.Windows.Input;
using Ponto.Kiosk.Fingerprint;
using Ponto.Shared;

namespace Ponto.Kiosk;

/// <summary>
/// Cadastro de digital protegido por login de ADMIN.
/// </summary>
public partial class AdminWindow : Window
{
    /// <summary>
    /// All three templates must be captured before anything is sent to the server.
    /// </summary>
    private const int CapturesPerFinger = 3;
    /// <summary>
    /// Retries allowed per capture, so one finger may take up to 3 × 3 = 9 reads.
    /// </summary>
    private const int CaptureAttempts = 3;
    /// <summary>
    /// A finger's position in this array is the finger number passed to the reader and to the
    /// server: 0 for the thumb, 1 for the index finger.
    /// </summary>
    private static readonly string[] Dedos = { "Polegar direito", "Indicador direito" };

    public AdminWindow()
    {
        InitializeComponent();
        foreach (var d in Dedos) FingerBox.Items.Add(d);
        FingerBox.SelectedIndex = 0;

        // The simulation panel appears only when the reader reports that it is simulated.
        SimPanel.Visibility = AppHost.Reader.IsSimulated ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => UserBox.Focus();
        // Logout runs however the window closes, so the admin session never outlives the window.
        Closed += (_, _) => AppHost.Api.Logout();
    }

    private void PassBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the password box takes the same path as clicking the login button.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginMsg.Text = "";
        try
        {
            // Login counts as successful only if this returns without throwing; the panels switch
            // only after that.
            await AppHost.Api.LoginAsync(UserBox.Text.Trim(), PassBox.Password);
            LoginPanel.Visibility = Visibility.Collapsed;
            MainPanel.Visibility  = Visibility.Visible;
            await LoadEmployeesAsync();
        }
        catch (Exception ex)
        {
            // Network failures get a fixed connection message; any other error shows its own
            // message.
            LoginMsg.Text = ex is HttpRequestException ? "Sem conexão com o servidor. Verifique a internet." : ex.Message;
        }
        // The password is cleared after both success and failure.
        PassBox.Clear();
    }

    private async Task LoadEmployeesAsync()
    {
        try
        {
            var all = await AppHost.Api.GetEmployeesAsync();
            // Inactive employees are filtered out and cannot be selected for enrollment.
            EmpList.ItemsSource = all.Where(x => x.IsActive).ToList();
            // Replacing the list can clear the selection, so the Enroll button state is recomputed
            // here.
            EnrollBtn.IsEnabled = EmpList.SelectedItem is EmployeeDto;
        }
        catch (Exception ex) { InfoText.Text = "Falha ao carregar a lista: " + ex.Message; }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadEmployeesAsync();

    // Refresh is disabled only while an enrollment runs, so a new selection then keeps Enroll off.
    private void EmpList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => EnrollBtn.IsEnabled = RefreshBtn.IsEnabled && EmpList.SelectedItem is EmployeeDto;

    private async void Enroll_Click(object sender, RoutedEventArgs e)
    {
        if (EmpList.SelectedItem is not EmployeeDto emp) { InfoText.Text = "Selecione um colaborador na lista."; return; }
        int finger = FingerBox.SelectedIndex;
        // Only indexes 0 and 1 exist in Dedos; a value of -1 (nothing selected) is rejected here.
        if (finger is < 0 or > 1) { InfoText.Text = "Selecione polegar ou indicador."; return; }

        // Locking Refresh also keeps Enroll disabled if the selection changes mid-run, because the
        // selection handler checks RefreshBtn.
        EnrollBtn.IsEnabled = false; RefreshBtn.IsEnabled = false; FingerBox.IsEnabled = false;
        EnrollProgressPanel.Visibility = Visibility.Visible;
        EnrollProgressBar.Value = 0;
        try
        {
            var templates = new List<byte[]>(CapturesPerFinger);
            // An overall 30-minute limit covers every read, gallery fetch, retry pause and the
            // final upload; when it expires, the outer handler shows the timeout message.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));

            for (int captureNumber = 1; captureNumber <= CapturesPerFinger; captureNumber++)
            {
                bool captured = false;
                string? lastError = null;

                for (int attempt = 1; attempt <= CaptureAttempts && !captured; attempt++)
                {
                    EnrollProgressText.Text = $"{Dedos[finger]} — captura {captureNumber} de {CapturesPerFinger}. Posicione e retire o dedo após cada leitura.";
                    InfoText.Text = "Posicione o " + Dedos[finger].ToLowerInvariant() + " no leitor.";

                    // Each attempt gets its own 90-second limit linked to the overall one, so an
                    // attempt timing out does not cancel the whole enrollment.
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                    attemptCts.CancelAfter(TimeSpan.FromSeconds(90));
                    // Progress created on the UI thread posts its callbacks back to that thread,
                    // so the callback can update the controls directly.
                    var progressReporter = new Progress<string>(message =>
                    {
                        InfoText.Text = message;
                        EnrollProgressText.Text = $"{Dedos[finger]} — captura {captureNumber} de {CapturesPerFinger}: {message}";
                    });

                    try
                    {
                        var template = await AppHost.Reader.EnrollAsync(finger, progressReporter, attemptCts.Token);

                        // The gallery is fetched again for each capture and uses only the overall
                        // token, not the attempt's 90-second one.
                        var candidates = await AppHost.Api.GetFingerprintEnrollmentGalleryAsync(cts.Token);
                        var galleryTemplates = candidates.Select(candidate => Convert.FromBase64String(candidate.TemplateBase64)).ToArray();
                        // A negative index means no match. A match is refused only when it belongs
                        // to a different employee; for example, a match at index 2 whose
                        // EmployeeId equals emp.Id is accepted as a re-enrollment.
                        int existingIndex = AppHost.Reader.IdentifyEnrolled(template, galleryTemplates);
                        if (existingIndex >= 0 && candidates[existingIndex].EmployeeId != emp.Id)
                            throw new InvalidOperationException("Esta digital já está cadastrada para outro colaborador. Reposicione o dedo e tente novamente.");

                        templates.Add(template);
                        captured = true;
                        EnrollProgressBar.Value = templates.Count;
                        EnrollProgressText.Text = $"{Dedos[finger]} — {templates.Count} de {CapturesPerFinger} capturas concluídas.";
                    }
                    catch (OperationCanceledException) when (cts.IsCancellationRequested)
                    {
                        // Cancellation of the overall token ends the whole enrollment instead of
                        // counting as a failed attempt.
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // Any other cancellation here means the attempt's 90-second limit expired.
                        lastError = "A leitura não foi concluída em 90 segundos.";
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                    }

                    if (!captured)
                    {
                        // For example, a failure on attempt 1 shows the error followed by
                        // "Tentativa 2 de 3."; after attempt 3, only the error is shown.
                        InfoText.Text = lastError + (attempt < CaptureAttempts ? $" Tentativa {attempt + 1} de {CaptureAttempts}." : string.Empty);
                        // The short pause before the next read can itself be cut short by the
                        // overall timeout.
                        if (attempt < CaptureAttempts)
                            await Task.Delay(TimeSpan.FromMilliseconds(500), cts.Token);
                    }
                }

                // After three failed attempts the whole enrollment stops; no batch is sent, and
                // the captures collected so far are dropped.
                if (!captured)
                    throw new InvalidOperationException($"Não foi possível fazer a captura {captureNumber} de {CapturesPerFinger} do {Dedos[finger]} após três tentativas. As digitais anteriores foram preservadas. {lastError}");
            }

            InfoText.Text = "Enviando as três capturas ao servidor...";
            // The templates are uploaded only once all three captures have succeeded, in a single
            // call.
            await AppHost.Api.EnrollFingerprintBatchAsync(emp.Id, templates, finger, cts.Token);
            // Asks the sync service to refresh its templates so the kiosk will recognise the new
            // finger.
            AppHost.Sync.RefreshTemplatesSoon();
            EnrollProgressText.Text = Dedos[finger] + " cadastrado com três capturas.";
            InfoText.Text = Dedos[finger] + " de " + emp.Name + " cadastrado com sucesso.";
            await LoadEmployeesAsync();
        }
        catch (OperationCanceledException) { InfoText.Text = "Tempo esgotado. Tente novamente."; }
        catch (Exception ex) { InfoText.Text = "Falha no cadastro: " + ex.Message; }
        finally
        {
            // Controls are restored after success, failure or timeout, and Enroll follows the
            // current selection.
            RefreshBtn.IsEnabled = true;
            FingerBox.IsEnabled  = true;
            EnrollBtn.IsEnabled  = EmpList.SelectedItem is EmployeeDto;
        }
    }

    private void SimTouch_Click(object sender, RoutedEventArgs e)
    {
        // Typed touch codes are accepted only when the active reader is the simulated one.
        if (AppHost.Reader is SimulatedFingerprintReader sim)
        {
            sim.SubmitSimulatedTouch(SimCode.Text);
            SimCode.Clear();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // The application shuts down only if the admin confirms with Yes.
        if (MessageBox.Show("Fechar o sistema de ponto neste computador?",
                "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            System.Windows.Application.Current.Shutdown();
    }
}

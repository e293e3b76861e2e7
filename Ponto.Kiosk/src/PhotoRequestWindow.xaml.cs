/*
 * Collects a CPF typed at the kiosk and the camera's latest frame as JPEG, then submits both as a
 * pending photo request through the shared API client. The window closes itself about two and a
 * half seconds after a successful send.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace Ponto.Kiosk;

public partial class PhotoRequestWindow : Window
{
    public PhotoRequestWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CpfBox.Focus();
    }

    /// <summary>
    /// Lets only digits, dots and hyphens through, so a formatted CPF such as 123.456.789-09 can be
    /// typed.
    /// </summary>
    private void CpfBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !Regex.IsMatch(e.Text, @"^[0-9.\-]+$");

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        // Keeps only ASCII digits, so "123.456.789-09" becomes the 11-character "12345678909" that
        // is checked and sent.
        string cpf = new(CpfBox.Text.Where(char.IsAsciiDigit).ToArray());
        if (cpf.Length != 11)
        {
            StatusText.Text = "Informe um CPF com 11 dígitos.";
            return;
        }

        // Null here means no frame has been captured, and a request is never sent without a photo.
        byte[]? bytes = AppHost.Camera.CaptureJpeg();
        if (bytes == null)
        {
            StatusText.Text = "A câmera não está disponível. Não é possível enviar a solicitação sem foto.";
            return;
        }

        // Stays disabled on success because the window closes; it is re-enabled only in the
        // failure branch.
        SendButton.IsEnabled = false;
        try
        {
            await AppHost.Api.SubmitPhotoRequestAsync(new(
                Guid.NewGuid(), cpf, DateTime.UtcNow, Convert.ToBase64String(bytes), AppHost.Settings.DeviceId),
                AppHost.AppCts.Token);
            StatusText.Text = "Solicitação enviada. Ela ficará pendente até a revisão do administrador; este envio não registra ponto.";
            // The pause gives the user time to read the message before the window closes.
            await Task.Delay(2500);
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Não foi possível enviar: " + ex.Message;
            SendButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * A modal dialog that collects an activation serial and submits it through
 * AppHost.Api.ActivateKioskAsync. The app's startup shows it when the API client has no company
 * id. On success it closes with a true dialog result. On failure it shows the exception message in
 * red and keeps the dialog open for another try.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ponto.Kiosk;

public sealed class ActivationWindow : Window
{
    private readonly TextBox _serial = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
    private readonly Button _activate = new() { Content = "Ativar", Padding = new Thickness(18, 8, 18, 8) };

    /// <summary>
    /// When initialMessage is given, it replaces the default prompt, so a caller can explain why
    /// activation is being asked for.
    /// </summary>
    public ActivationWindow(string? initialMessage = null)
    {
        Title = "Ativação do Quiosque"; Width = 430; Height = 260; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize;
        _serial.Margin = new Thickness(0, 8, 0, 12); _serial.Padding = new Thickness(9); _serial.FontSize = 16;
        _serial.MaxLength = 100;
        _message.Text = initialMessage ?? "Digite o serial de ativação fornecido pelo administrador.";
        _activate.HorizontalAlignment = HorizontalAlignment.Right;
        _activate.Click += Activate;

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = "Ativar quiosque", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) },
                new TextBlock { Text = "Serial de ativação" }, _serial, _message, _activate
            }
        };
    }

    private async void Activate(object sender, RoutedEventArgs e)
    {
        // Empty or whitespace-only input is rejected before any request is made; any other text is
        // sent exactly as typed.
        if (string.IsNullOrWhiteSpace(_serial.Text)) { _message.Text = "Informe o serial de ativação."; return; }
        // Disabling the button stops a second click from starting a concurrent activation while
        // the request is awaited.
        _activate.IsEnabled = false; _message.Foreground = Brushes.DimGray; _message.Text = "Validando serial…";
        // Setting DialogResult closes the dialog and makes ShowDialog return true; on failure,
        // finally re-enables the button for a retry.
        try { await AppHost.Api.ActivateKioskAsync(_serial.Text); DialogResult = true; }
        catch (Exception ex) { _message.Foreground = Brushes.Firebrick; _message.Text = ex.Message; }
        finally { _activate.IsEnabled = true; }
    }
}

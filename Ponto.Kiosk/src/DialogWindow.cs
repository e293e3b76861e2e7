/*
 * Shows a message in a fixed-width window whose only button closes it. The constructor sets up the
 * window and builds all of its content in code.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ponto.Kiosk;

/// <summary>Janela com uma mensagem e um único botão que a fecha.</summary>
public sealed class DialogWindow : Window
{
    public DialogWindow(string title, string message, string buttonText)
    {
        // Width stays at 430 while SizeToContent.Height lets the height follow the wrapped
        // message, so a long message makes the window taller.
        Title = title; Width = 430; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        var close = new Button { Content = buttonText, Padding = new Thickness(18, 8, 18, 8), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(24),
            Children =
            {
                new TextBlock { Text = message, FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,16) },
                close
            }
        };
    }
}

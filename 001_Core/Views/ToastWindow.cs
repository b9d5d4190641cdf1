using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Desktop.Core.Views;

/// <summary>
/// Petite fenêtre d'avis empilée par <see cref="ToastService"/> : sans bord, au
/// premier plan, jamais activée ni dans la barre des tâches. Elle se ferme seule
/// une fois sa durée écoulée.
/// </summary>
public sealed class ToastWindow : Window
{
    public ToastWindow(string message, ToastKind kind, TimeSpan duration)
    {
        WindowStyle = WindowStyle.None;
        // WPF only accepts transparency together with WindowStyle.None, which is set above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        // Not activating keeps keyboard input, such as a scanner, going to the window in use.
        ShowActivated = false;
        ShowInTaskbar = false;

        // Any kind not listed falls back to grey.
        var color = kind switch
        {
            ToastKind.Success => Color.FromRgb(0x2E, 0x7D, 0x32),
            ToastKind.Error => Color.FromRgb(0xC6, 0x28, 0x28),
            ToastKind.Sync => Color.FromRgb(0x15, 0x65, 0xC0),
            _ => Color.FromRgb(0x42, 0x42, 0x42),
        };
        Content = new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 10, 14, 10),
            Width = 360,
            Child = new TextBlock { Text = message, Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap },
        };

        var timer = new DispatcherTimer { Interval = duration };
        timer.Tick += (_, _) => Close();
        // The timer starts on Loaded, so the duration counts from display. Stopping it on Closed
        // prevents a later Tick after a manual close.
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }
}

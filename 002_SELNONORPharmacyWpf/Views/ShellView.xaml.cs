using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SELNONOR.Pharmacy.Wpf.ViewModels;

namespace SELNONOR.Pharmacy.Wpf.Views;

/// <summary>
/// Le cadre de l'application. Ce que WPF ne sait pas lier se fait ici, sur la fenêtre qui
/// l'affiche : F4 ouvre « Envoi des données » où que soit le focus, et le poste se verrouille
/// après <see cref="ShellViewModel.AutoLockMinutes"/> minutes sans clavier ni souris.
/// </summary>
public partial class ShellView : UserControl
{
    /// <summary>
    /// One-shot in practice: OnIdle stops it, and any keyboard or mouse input restarts the full
    /// period.
    /// </summary>
    private readonly DispatcherTimer _idle = new();
    private Window? _window;
    private Point? _lastMouse;

    public ShellView()
    {
        InitializeComponent();
        _idle.Tick += OnIdle;
        // The lock delay comes from the view model, so a new DataContext restarts the timer with
        // its AutoLockMinutes.
        DataContextChanged += (_, _) => RestartIdle();
    }

    private ShellViewModel? Shell => DataContext as ShellViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again without Unloaded; this keeps the window handlers from being
        // attached twice.
        if (_window is not null)
        {
            return;
        }

        _window = Window.GetWindow(this);
        if (_window is null)
        {
            // Not yet in a window: no input hooks and no idle timer.
            return;
        }

        // Sur la fenêtre, en aperçu : une liste déroulante ou une zone de texte ne peut pas garder F4 pour elle.
        _window.PreviewKeyDown += OnPreviewKeyDown;
        _window.PreviewMouseDown += OnActivity;
        _window.PreviewMouseWheel += OnActivity;
        _window.PreviewMouseMove += OnMouseMove;
        RestartIdle();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _idle.Stop();
        if (_window is null)
        {
            return;
        }

        _window.PreviewKeyDown -= OnPreviewKeyDown;
        _window.PreviewMouseDown -= OnActivity;
        _window.PreviewMouseWheel -= OnActivity;
        _window.PreviewMouseMove -= OnMouseMove;
        _window = null;
        // The first move after reloading then counts as activity.
        _lastMouse = null;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        RestartIdle();
        // Only a bare F4 opens the sync view. Marking it handled keeps the focused control from
        // also acting on it.
        if (e.Key == Key.F4 && Keyboard.Modifiers == ModifierKeys.None && Shell is { } shell
            && shell.NavigateCommand.CanExecute("sync"))
        {
            shell.NavigateCommand.Execute("sync");
            e.Handled = true;
        }
    }

    private void OnActivity(object sender, InputEventArgs e) => RestartIdle();

    // WPF envoie aussi un déplacement quand la mise en page bouge sous une souris immobile : seul compte un vrai déplacement.
    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_window is null)
        {
            return;
        }

        var position = e.GetPosition(_window);
        if (_lastMouse != position)
        {
            _lastMouse = position;
            RestartIdle();
        }
    }

    private void RestartIdle()
    {
        _idle.Stop();
        var minutes = Shell?.AutoLockMinutes ?? 0;
        // Zero, a negative value or no ShellViewModel turns auto-lock off, and the timer stays
        // stopped.
        if (minutes <= 0 || _window is null)
        {
            return;
        }

        _idle.Interval = TimeSpan.FromMinutes(minutes);
        _idle.Start();
    }

    private void OnIdle(object? sender, EventArgs e)
    {
        // Stopped before locking so the lock fires once per idle period.
        _idle.Stop();
        Shell?.AutoLock();
    }
}

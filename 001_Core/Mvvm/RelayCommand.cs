/*
 * Adapts either a synchronous action or an asynchronous function, plus an optional predicate, to
 * WPF's ICommand. For the async form, Execute sets a running flag and raises CanExecuteChanged
 * before and after awaiting, so bound controls stay disabled until the work finishes.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace SELNONOR.Desktop.Core.Mvvm;

/// <summary>
/// Commande WPF minimale : action synchrone ou asynchrone. Une commande asynchrone
/// reste désactivée tant qu'elle s'exécute.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?>? _execute;
    private readonly Func<object?, Task>? _executeAsync;
    private readonly Func<object?, bool>? _canExecute;
    private bool _running;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Func<object?, Task> executeAsync, Func<object?, bool>? canExecute = null)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>Relance l'évaluation de <c>CanExecute</c> et met à jour l'état actif des boutons.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// With no predicate the command is enabled, but while an async call is running it is disabled
    /// whatever the predicate says.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // Checked again here because code can call Execute without consulting CanExecute first.
        if (!CanExecute(parameter))
            return;
        if (_executeAsync != null)
        {
            _running = true;
            RaiseCanExecuteChanged();
            try
            {
                await _executeAsync(parameter);
            }
            finally
            {
                // This runs in finally, so the command is re-enabled even when the awaited task
                // throws.
                _running = false;
                RaiseCanExecuteChanged();
            }
        }
        else
        {
            _execute?.Invoke(parameter);
        }
    }
}

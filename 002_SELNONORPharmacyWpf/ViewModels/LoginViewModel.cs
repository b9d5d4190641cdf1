/*
 * Signs a user in with name and password and reports the outcome through Error, a toast and the
 * LoggedIn event. The command is enabled only while both fields hold something. LoginAsync turns
 * each kind of failure into a French message.
 */
using System.Net.Http;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly ToastService _toast;
    private string _userName = "";
    private string _password = "";
    private string? _error;
    private bool _busy;

    public LoginViewModel(AuthService auth, ToastService toast)
    {
        _auth = auth;
        _toast = toast;
        // A name made only of spaces disables the command, whereas any non-empty password, even
        // spaces, enables it.
        LoginCommand = new RelayCommand(_ => LoginAsync(),
            _ => !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrEmpty(Password));
    }

    public string UserName
    {
        get => _userName;
        set
        {
            if (SetProperty(ref _userName, value)) LoginCommand.RaiseCanExecuteChanged();
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value)) LoginCommand.RaiseCanExecuteChanged();
        }
    }

    public string? Error
    {
        get => _error;
        set => SetProperty(ref _error, value);
    }

    public bool Busy
    {
        get => _busy;
        set => SetProperty(ref _busy, value);
    }

    public RelayCommand LoginCommand { get; }

    public event Action? LoggedIn;

    private async Task LoginAsync()
    {
        Error = null;
        Busy = true;
        try
        {
            // Only the name is trimmed; the password is sent exactly as typed.
            var result = await _auth.LoginAsync(UserName.Trim(), Password);
            if (result.Offline)
            {
                _toast.Info("Connexion hors ligne\u00A0: les ventes sont enregistrées sur ce poste et partiront au retour du réseau.");
            }
            else
            {
                _toast.Success("Connexion réussie.");
            }

            // Raised for both online and offline logins.
            LoggedIn?.Invoke();
        }
        catch (LoginRefusedException ex)
        {
            // The refusal's own message is shown; transport errors and any other exception get
            // fixed messages.
            Error = ex.Message;
            _toast.Error(Error);
        }
        catch (HttpRequestException)
        {
            Error = "Le serveur a refusé la connexion. Réessayez dans un instant.";
            _toast.Error(Error);
        }
        catch (Exception)
        {
            Error = "Connexion impossible. Vérifiez l'adresse du serveur et réessayez.";
            _toast.Error(Error);
        }
        finally
        {
            // Busy is reset whether the login succeeded or threw.
            Busy = false;
        }
    }
}

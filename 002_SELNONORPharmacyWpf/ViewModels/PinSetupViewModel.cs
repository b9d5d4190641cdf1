/*
 * Checks the entered code and its confirmation, stores it through OfflineCredentials.SetPin, then
 * raises Done; SkipCommand raises Done without storing anything. Error explains a refused save,
 * and the screen stays until Done fires.
 */
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// Après une connexion par mot de passe, proposer une fois de choisir un code à 4
/// chiffres pour l'écran de verrouillage, ou de passer.
/// </summary>
public sealed class PinSetupViewModel : ObservableObject
{
    private readonly OfflineCredentials _credentials;
    private readonly string _userName;
    private readonly ToastService _toast;
    /// <summary>
    /// Pin and Confirm start empty, so saving untouched fields fails the format check.
    /// </summary>
    private string _pin = "";
    private string _confirm = "";
    private string? _error;

    public PinSetupViewModel(OfflineCredentials credentials, string userName, ToastService toast)
    {
        _credentials = credentials;
        _userName = userName;
        _toast = toast;
        SaveCommand = new RelayCommand(_ => Save());
        SkipCommand = new RelayCommand(_ => Done?.Invoke());
    }

    /// <summary>Le code est enregistré, ou l'utilisateur a passé.</summary>
    public event Action? Done;

    public string Pin
    {
        get => _pin;
        set => SetProperty(ref _pin, value);
    }

    public string Confirm
    {
        get => _confirm;
        set => SetProperty(ref _confirm, value);
    }

    public string? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public RelayCommand SaveCommand { get; }

    public RelayCommand SkipCommand { get; }

    private void Save()
    {
        // The format is checked first, so the mismatch message appears only for well-formed codes.
        if (!OfflineCredentials.IsValidPin(Pin))
        {
            Error = "Le code doit compter exactement 4 chiffres.";
            return;
        }
        // For example, Pin "1234" with Confirm "1243" passes the format check but stops here.
        if (Pin != Confirm)
        {
            Error = "Les deux codes ne sont pas identiques.";
            return;
        }
        // When SetPin returns false, Done is not raised; the user can still skip.
        if (!_credentials.SetPin(_userName, Pin))
        {
            Error = "Code non enregistré sur ce poste. Vous pourrez le choisir à la prochaine connexion.";
            return;
        }

        _toast.Success("Code enregistré. Touchez votre prénom sur l'écran de verrouillage pour reprendre la caisse.");
        Done?.Invoke();
    }
}

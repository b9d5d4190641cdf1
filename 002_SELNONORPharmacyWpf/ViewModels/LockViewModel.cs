/*
 * Unlocks a session after standby: a seller picks their tile and types a four-digit code.
 * SellerTile wraps one offline PIN user with a selectable flag. LockViewModel lists these tiles,
 * collects digits and submits on the fourth. Success raises Unlocked, an expired access or a wrong
 * code sets Error, and a blocked code swaps in a blocked tile. While open it follows
 * SyncService.Changed to show a network warning, and it unsubscribes before raising Unlocked or
 * PasswordRequested.
 */
using System.Collections.ObjectModel;
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class SellerTile : ObservableObject
{
    private bool _selected;

    public SellerTile(OfflineCredentials.PinUser user)
    {
        User = user;
    }

    public OfflineCredentials.PinUser User { get; }

    public string Name => User.DisplayName;

    public string Initial => User.Initial;

    /// <summary>
    /// Read straight from the wrapped user and never notified; a change in blocked state is shown
    /// by replacing the whole tile, as Submit does.
    /// </summary>
    public bool Blocked => User.Blocked;

    public bool Selected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }
}

/// <summary>
/// Reprise après veille : reconnaître le vendeur par son code à 4 chiffres.
/// </summary>
public sealed class LockViewModel : ObservableObject
{
    private readonly AuthService _auth;
    private readonly SyncService _sync;
    private readonly ToastService _toast;
    private string? _error;
    private SellerTile? _current;
    private string _networkText = "";
    private string _pin = "";

    public LockViewModel(AuthService auth, SyncService sync, ToastService toast)
    {
        _auth = auth;
        _sync = sync;
        _toast = toast;
        Sellers = new ObservableCollection<SellerTile>(auth.PinUsers().Select(u => new SellerTile(u)));
        SelectCommand = new RelayCommand(p => Select(p as SellerTile));
        DigitCommand = new RelayCommand(p => AddDigit(p as string));
        EraseCommand = new RelayCommand(_ =>
        {
            if (Pin.Length > 0) Pin = Pin[..^1];
        });
        PasswordCommand = new RelayCommand(_ =>
        {
            // Unsubscribed before leaving so that the closed screen stops reacting to sync events.
            _sync.Changed -= OnSyncChanged;
            PasswordRequested?.Invoke();
        });
        _sync.Changed += OnSyncChanged;
        UpdateNetwork();
        // A lone seller is selected at once, so the prompt asks for the code directly.
        if (Sellers.Count == 1) Select(Sellers[0]);
    }

    /// <summary>Le code est reconnu&#160;: l'écran de verrouillage se referme et la session reprend.</summary>
    public event Action? Unlocked;

    /// <summary>Bouton "Autre utilisateur" : repasser par le mot de passe.</summary>
    public event Action? PasswordRequested;

    public ObservableCollection<SellerTile> Sellers { get; }

    public RelayCommand SelectCommand { get; }

    public RelayCommand DigitCommand { get; }

    public RelayCommand EraseCommand { get; }

    public RelayCommand PasswordCommand { get; }

    public SellerTile? Current
    {
        get => _current;
        private set
        {
            // Prompt and HasCurrent are derived from Current, so they are raised only when the
            // seller actually changes.
            if (SetProperty(ref _current, value))
            {
                OnPropertyChanged(nameof(Prompt));
                OnPropertyChanged(nameof(HasCurrent));
            }
        }
    }

    public bool HasCurrent => Current is not null;

    public string Prompt => Current is null
        ? "Touchez votre prénom."
        : Current.Blocked
            ? "Code bloqué. Demandez au titulaire, ou connectez-vous avec votre mot de passe."
            : $"{Current.Name}, tapez votre code à 4 chiffres";

    /// <summary>Les chiffres déjà tapés : quatre points, pas les chiffres, pour l'épaule d'à côté.</summary>
    public string Pin
    {
        get => _pin;
        private set
        {
            if (SetProperty(ref _pin, value))
            {
                OnPropertyChanged(nameof(Dot1));
                OnPropertyChanged(nameof(Dot2));
                OnPropertyChanged(nameof(Dot3));
                OnPropertyChanged(nameof(Dot4));
            }
        }
    }

    public bool Dot1 => Pin.Length >= 1;

    public bool Dot2 => Pin.Length >= 2;

    public bool Dot3 => Pin.Length >= 3;

    public bool Dot4 => Pin.Length >= 4;

    /// <summary>Vide tant que l'écran est bon&#160;: pas de voyant d'erreur, rien à relire.</summary>
    public string? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    /// <summary>Le rappel réseau, seulement lorsqu'il est négatif.</summary>
    public string NetworkText
    {
        get => _networkText;
        private set => SetProperty(ref _networkText, value);
    }

    private void Select(SellerTile? tile)
    {
        if (tile is null) return;
        // Reference comparison keeps exactly one tile highlighted: the one touched.
        foreach (var other in Sellers) other.Selected = ReferenceEquals(other, tile);
        Current = tile;
        // Switching seller discards any digits typed for the previous one.
        Pin = "";
        Error = null;
    }

    private void AddDigit(string? digit)
    {
        if (Current is null)
        {
            Error = "Touchez d'abord votre prénom.";
            return;
        }

        // Digits are ignored for a blocked seller, for a null parameter or once four are typed;
        // the fourth digit submits without a confirm key.
        if (Current.Blocked || digit is null || Pin.Length >= 4) return;
        Pin += digit;
        if (Pin.Length == 4) Submit();
    }

    private void Submit()
    {
        if (Current is null) return;
        var result = _auth.LoginWithPin(Current.User.UserKey, Pin);
        // Cleared before the outcome is read, so the dots empty after every attempt, right or
        // wrong.
        Pin = "";
        if (result.Session is not null)
        {
            Error = null;
            _sync.Changed -= OnSyncChanged;
            _toast.Success($"Bonjour {Current.Name}.");
            Unlocked?.Invoke();
            return;
        }

        if (result.Expired)
        {
            Error = "Votre accès sur ce poste a expiré. Connectez-vous avec votre mot de passe et le réseau.";
            return;
        }

        if (result.Blocked)
        {
            var index = Sellers.IndexOf(Current);
            // The user record is copied with Blocked set, wrapped in a new tile that stays
            // selected, and put back at the same index. The list and Prompt then show the blocked
            // state, because SellerTile's own properties do not notify.
            var blocked = new SellerTile(Current.User with { Blocked = true }) { Selected = true };
            Sellers[index] = blocked;
            Current = blocked;
            Error = "Code bloqué. Demandez au titulaire.";
            return;
        }

        // The singular is used only for one remaining try: 1 gives "Encore 1 essai", 2 gives
        // "Encore 2 essais".
        Error = result.RemainingTries == 1
            ? "Code incorrect. Encore 1 essai."
            : $"Code incorrect. Encore {result.RemainingTries} essais.";
    }

    private void OnSyncChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Changed may be raised off the UI thread; the update is then posted to the dispatcher.
        // Without an application dispatcher it runs inline.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(UpdateNetwork));
            return;
        }

        UpdateNetwork();
    }

    private void UpdateNetwork()
    {
        // Online and any unlisted state clear the text, so a warning appears only for a down
        // server or no Internet.
        NetworkText = _sync.State switch
        {
            ConnectionState.Online => "",
            ConnectionState.ServerDown =>
                "Le serveur Pharméo ne répond pas. Vous pouvez vous connecter et vendre.",
            ConnectionState.NoInternet => "Pas d'Internet. Vous pouvez vous connecter et vendre.",
            _ => ""
        };
    }
}

/*
 * Lists medications fifty per page with a search box and previous/next paging. Every action goes
 * through LoadAsync, which fetches one page for the current search text and replaces Items. Only
 * on success does it record the new page number and the totals that drive Status and the paging
 * buttons.
 */
using System.Collections.ObjectModel;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class MedicationsViewModel : ObservableObject
{
    private const int PageSize = 50;

    private readonly PharmacyApi _api;
    private readonly ToastService _toast;
    private string _search = "";
    private bool _busy;
    private string? _error;
    private string? _offlineNote;
    private int _page = 1;
    private int _totalPages;
    private long _totalCount;
    private string _status = "";

    public MedicationsViewModel(PharmacyApi api, ToastService toast)
    {
        _api = api;
        _toast = toast;
        Items = new ObservableCollection<MedicationItem>();
        SearchCommand = new RelayCommand(_ =>
        {
            // A search always restarts at page 1 and announces the match count.
            return LoadAsync(1, true);
        });
        NextCommand = new RelayCommand(_ =>
        {
            return LoadAsync(_page + 1, false);
        }, _ => HasNext);
        PrevCommand = new RelayCommand(_ =>
        {
            // Clamped so the page never drops below 1.
            return LoadAsync(Math.Max(1, _page - 1), false);
        }, _ => HasPrevious);
        _ = LoadAsync(_page, false);
    }

    public ObservableCollection<MedicationItem> Items { get; }

    public RelayCommand SearchCommand { get; }

    public RelayCommand NextCommand { get; }

    public RelayCommand PrevCommand { get; }

    public string Search
    {
        get => _search;
        set => SetProperty(ref _search, value);
    }

    public bool Busy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    public string? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public string? OfflineNote
    {
        get => _offlineNote;
        private set => SetProperty(ref _offlineNote, value);
    }

    /// <summary>
    /// False until a load has set _totalPages, so Next starts disabled.
    /// </summary>
    public bool HasNext => _page < _totalPages;

    public bool HasPrevious => _page > 1;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    private async Task LoadAsync(int page, bool announce)
    {
        Busy = true;
        Error = null;
        OfflineNote = null;

        // Search is read at load time, so paging uses whatever text is in the box, even if it was
        // never submitted.
        var result = await _api.GetMedicationsAsync(Search, page, PageSize);
        if (!result.Ok)
        {
            Error = result.Error;
            _toast.Error(result.Error ?? "Chargement des médicaments impossible.");
            // On failure the list empties, while the page, the totals and Status keep their
            // previous values.
            Items.Clear();
        }
        else if (result.Value is { } data)
        {
            OfflineNote = result.FromCache
                ? "Données hors ligne (dernière synchro)."
                : null;
            Items.Clear();
            foreach (var item in data.Items) Items.Add(item);
            // The page moves only once it has loaded: a failed load leaves the shown page current.
            _page = page;
            _totalPages = data.TotalPages;
            _totalCount = data.TotalCount;
            // For example, page 2 of 5 with 230 references gives "Page 2 sur 5 (230 references)";
            // a page count of zero is shown as 1.
            Status = _totalCount == 0
                ? "Aucun médicament."
                : $"Page {_page} sur {(_totalPages == 0 ? 1 : _totalPages)}  ({_totalCount} references)";
            if (announce)
                _toast.Info(_totalCount == 0 ? "Aucun médicament ne correspond." : $"{_totalCount} médicament(s) trouvé(s).");
        }

        Busy = false;
        // HasNext and HasPrevious are computed from fields, so the view and both commands are told
        // to re-read them after each load.
        OnPropertyChanged(nameof(HasNext));
        OnPropertyChanged(nameof(HasPrevious));
        NextCommand.RaiseCanExecuteChanged();
        PrevCommand.RaiseCanExecuteChanged();
    }
}

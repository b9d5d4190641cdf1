/*
 * Turns the pharmacy's sales indicators into display strings for the dashboard screen. The
 * constructor builds the greeting from the session and starts a silent first load. The refresh
 * command runs the same load and confirms it with a toast. Each load either reports the error or
 * overwrites every indicator, and adds a note when the figures came from the cache.
 */
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private readonly PharmacyApi _api;
    private readonly ToastService _toast;
    private bool _busy;
    private string? _error;
    private string? _offlineNote;
    /// <summary>
    /// Placeholder matching the 30 days requested in LoadAsync; replaced by the period the server
    /// returns.
    /// </summary>
    private string _periodLabel = "Indicateurs sur les 30 derniers jours";
    private string _revenue = "-";
    private string _salesCount = "-";
    private string _averageBasket = "-";
    private string _marginRate = "-";
    private string _topProduct = "-";

    public DashboardViewModel(SessionState session, PharmacyApi api, ToastService toast)
    {
        _api = api;
        _toast = toast;
        Welcome = string.IsNullOrWhiteSpace(session.DisplayName)
            ? "Bienvenue."
            : $"Bienvenue, {session.DisplayName}.";
        TenantCode = session.TenantCode;
        // Refresh passes true so that a successful reload is confirmed by a toast; the initial
        // load below stays silent.
        RefreshCommand = new RelayCommand(_ => LoadAsync(true));
        // Started and discarded so the constructor returns at once; the indicators fill in when
        // the call completes.
        _ = LoadAsync(false);
    }

    public string Welcome { get; }

    public string TenantCode { get; }

    public RelayCommand RefreshCommand { get; }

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

    public string PeriodLabel
    {
        get => _periodLabel;
        private set => SetProperty(ref _periodLabel, value);
    }

    public string Revenue
    {
        get => _revenue;
        private set => SetProperty(ref _revenue, value);
    }

    public string SalesCount
    {
        get => _salesCount;
        private set => SetProperty(ref _salesCount, value);
    }

    public string AverageBasket
    {
        get => _averageBasket;
        private set => SetProperty(ref _averageBasket, value);
    }

    public string MarginRate
    {
        get => _marginRate;
        private set => SetProperty(ref _marginRate, value);
    }

    public string TopProduct
    {
        get => _topProduct;
        private set => SetProperty(ref _topProduct, value);
    }

    private async Task LoadAsync(bool announce)
    {
        Busy = true;
        // Cleared first so that a stale message from the previous load never sits beside fresh
        // figures.
        Error = null;
        OfflineNote = null;

        var result = await _api.GetDashboardAsync(30);
        if (!result.Ok)
        {
            // Error may be null here; the toast then falls back to a fixed message while the Error
            // property stays empty.
            Error = result.Error;
            _toast.Error(result.Error ?? "Chargement du tableau de bord impossible.");
        }
        else if (result.Value is { } data)
        {
            OfflineNote = result.FromCache
                ? "Données hors ligne (dernière synchro)."
                : null;
            PeriodLabel = $"Indicateurs sur les {data.PeriodDays} derniers jours";
            Revenue = Money.WithUnit(data.Revenue);
            SalesCount = data.SalesCount.ToString();
            AverageBasket = Money.WithUnit(data.AverageBasket);
            MarginRate = Money.Percent(data.MarginRate);
            // Only the first entry of TopByRevenue is shown; an empty list, such as no sales in
            // the period, yields "aucune vente".
            TopProduct = data.TopByRevenue.Length > 0
                ? data.TopByRevenue[0].CommercialName
                : "aucune vente";
            if (announce)
            {
                _toast.Success(result.FromCache
                    ? "Tableau de bord affiché depuis le cache (hors ligne)."
                    : "Tableau de bord à jour.");
            }
        }

        Busy = false;
    }
}

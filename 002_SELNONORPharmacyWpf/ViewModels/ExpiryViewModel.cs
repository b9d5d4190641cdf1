/*
 * Shows batches nearing expiry as a row of segment tiles above a table of batches; clicking a tile
 * narrows the table to that segment. Each load fetches the expiry data and keeps it in _data. It
 * then rebuilds the tiles from the buckets and reapplies the current filter, so a reload keeps the
 * chosen segment. On failure the previous data, tiles and rows stay in place and only the note
 * changes.
 */
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>Une tuile de la rangée du haut (un segment d’échéance).</summary>
public sealed record ExpiryTile(string Code, string Label, string Count, string Value, bool IsUrgent);

/// <summary>Écran de l'échéancier : segments + tableau des lots.</summary>
public sealed class ExpiryViewModel : ObservableObject
{
    private readonly PharmacyApi _api;
    private readonly ToastService _toast;
    /// <summary>
    /// Last successful result; ApplyFilter rebuilds Rows from it, so changing the filter never
    /// calls the API.
    /// </summary>
    private ExpiryInsights? _data;
    private bool _busy;
    private string _filter = "";
    private string? _note;

    public ExpiryViewModel(PharmacyApi api, ToastService toast)
    {
        _api = api;
        _toast = toast;
        Tiles = new System.Collections.ObjectModel.ObservableCollection<ExpiryTile>();
        Rows = new System.Collections.ObjectModel.ObservableCollection<ExpiringBatch>();
        RefreshCommand = new RelayCommand(_ => LoadAsync(true));
        FilterCommand = new RelayCommand(p =>
        {
            var code = p as string ?? "";
            // Choosing the active segment again clears it: "Days30" then "Days30" returns to the
            // empty filter. A parameter that is not a string counts as empty.
            Filter = Filter == code ? "" : code;
            ApplyFilter();
        });
        _ = LoadAsync(false);
    }

    public System.Collections.ObjectModel.ObservableCollection<ExpiryTile> Tiles { get; }

    public System.Collections.ObjectModel.ObservableCollection<ExpiringBatch> Rows { get; }

    public RelayCommand RefreshCommand { get; }

    public RelayCommand FilterCommand { get; }

    /// <summary>Segment actif (vide = tous les lots à moins de 90 jours).</summary>
    public string Filter
    {
        get => _filter;
        private set => SetProperty(ref _filter, value);
    }

    public bool Busy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    public string? Note
    {
        get => _note;
        private set => SetProperty(ref _note, value);
    }

    private async Task LoadAsync(bool announce)
    {
        Busy = true;
        var result = await _api.GetExpiryAsync();
        Busy = false;
        if (!result.Ok || result.Value is null)
        {
            Note = result.Error ?? "Échéancier indisponible.";
            _toast.Error(Note);
            return;
        }

        _data = result.Value;
        Note = result.FromCache ? "Données hors ligne (dernière synchronisation)." : null;
        Tiles.Clear();
        foreach (var bucket in _data.Buckets)
        {
            // Any unrecognised code, including "Beyond", falls to the last label.
            var label = bucket.Code switch
            {
                "Expired" => "Périmé",
                "Days30" => "Sous 30 jours",
                "Days60" => "31 à 60 jours",
                "Days90" => "61 à 90 jours",
                _ => "Au-delà de 90 jours"
            };
            Tiles.Add(new ExpiryTile(
                bucket.Code,
                label,
                bucket.BatchCount == 1 ? "1 lot" : $"{bucket.BatchCount} lots",
                Money.WithUnit(bucket.ImmobilizedValue),
                bucket.Code is "Expired" or "Days30"));
        }

        ApplyFilter();
        if (announce)
        {
            _toast.Success(result.FromCache
                ? "Serveur injoignable\u00A0: échéancier de la dernière synchro."
                : "Échéancier à jour.");
        }
    }

    private void ApplyFilter()
    {
        Rows.Clear();
        if (_data is null) return;
        // With no filter every segment except "Beyond" is listed; a chosen segment lists just its
        // own batches, and "Beyond" rows appear only when that segment is chosen. Rows are sorted
        // by days to expiry, nearest first.
        foreach (var row in _data.Rows
                     .Where(r => Filter.Length == 0 || r.BucketCode == Filter)
                     .Where(r => r.BucketCode != "Beyond" || Filter == "Beyond")
                     .OrderBy(r => r.DaysToExpiry))
        {
            Rows.Add(row);
        }
    }
}

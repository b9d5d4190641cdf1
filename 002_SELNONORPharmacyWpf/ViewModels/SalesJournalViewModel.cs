/*
 * Shows this workstation's local sales journal and lets the user reprint or refund a selected
 * sale. The constructor wires three commands and calls Load at once, so the list and both summary
 * texts are filled before the view binds. RefreshCommand reruns the same Load. Reprint rebuilds a
 * ReceiptData from the selected row and the session's display name, then reports the printer's
 * result through toasts. Refunds are handed to the optional openRefund callback.
 */
using System.Collections.ObjectModel;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

public sealed class SalesJournalViewModel : ObservableObject
{
    private readonly SalesJournal _journal;
    private readonly ReceiptPrinter _printer;
    private readonly SessionState _session;
    private readonly ToastService _toast;
    /// <summary>
    /// Receives the selected sale's Id; when it is null, RefundCommand can never execute.
    /// </summary>
    private readonly Action<string>? _openRefund;
    private LocalSaleRow? _selected;
    private string _todaySummary = "";
    private string _pendingSummary = "";

    public SalesJournalViewModel(SalesJournal journal, ReceiptPrinter printer, SessionState session,
        ToastService toast, Action<string>? openRefund = null)
    {
        _journal = journal;
        _printer = printer;
        _session = session;
        _toast = toast;
        _openRefund = openRefund;
        Items = new ObservableCollection<LocalSaleRow>();
        RefreshCommand = new RelayCommand(_ => Load());
        // Reprint is enabled only with a selected row and a configured printer; the Selected
        // setter re-raises this check.
        ReprintCommand = new RelayCommand(_ => Reprint(Selected), _ => Selected != null && _printer.IsConfigured);
        RefundCommand = new RelayCommand(_ => _openRefund?.Invoke(Selected?.Id),
            _ => _openRefund != null && CanRefund);
        Load();
    }

    public ObservableCollection<LocalSaleRow> Items { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand ReprintCommand { get; }
    public RelayCommand RefundCommand { get; }

    /// <summary>Le droit retour vient de la session de l'utilisateur.</summary>
    public bool CanRefund => _session.Has(RefundService.Permission);

    public LocalSaleRow? Selected
    {
        get => _selected;
        set { if (SetProperty(ref _selected, value)) ReprintCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>Résumé chiffré du jour, calculé depuis le journal local.</summary>
    public string TodaySummary
    {
        get => _todaySummary;
        private set => SetProperty(ref _todaySummary, value);
    }

    /// <summary>État de l'envoi des ventes enregistrées sur ce poste.</summary>
    public string PendingSummary
    {
        get => _pendingSummary;
        private set => SetProperty(ref _pendingSummary, value);
    }

    /// <summary>Message affiché quand l'impression des tickets est désactivée.</summary>
    public string PrinterNote => _printer.IsConfigured
        ? ""
        : "Impression des tickets désactivée (appsettings.json, section Printer, Mode None)\u00A0: la réimpression aussi.";

    private void Load()
    {
        try
        {
            // Items is cleared and refilled in place rather than replaced, so bindings to the
            // collection keep working. Both summaries below are computed only from these same
            // rows.
            var rows = _journal.Recent(7);
            Items.Clear();
            foreach (var row in rows)
                Items.Add(row);

            // The net figure for today subtracts returned value from the gross totals. For
            // example, 3 sales totalling 150 with 20 returned show 3 sales and 130, with the 20
            // listed as deducted. When nothing was returned, the deduction part is omitted.
            var today = rows.Where(r => r.CreatedLocal.Date == DateTime.Today).ToList();
            var returnedToday = today.Sum(r => r.ReturnedValue);
            TodaySummary = today.Count == 0
                ? "Aucune vente aujourd'hui sur ce poste."
                : returnedToday > 0
                ? $"Aujourd'hui\u00A0: {today.Count} vente(s), {Money.WithUnit(today.Sum(r => r.Total) - returnedToday)} (retours déduits\u00A0: {Money.WithUnit(returnedToday)})."
                : $"Aujourd'hui\u00A0: {today.Count} vente(s), {Money.WithUnit(today.Sum(r => r.Total))}.";

            // SyncState is compared with the exact strings "pending" and "rejected"; any other
            // state counts as sent.
            var pending = rows.Count(r => r.SyncState == "pending");
            var rejected = rows.Count(r => r.SyncState == "rejected");
            PendingSummary = pending == 0 && rejected == 0
                ? "Toutes les ventes sont envoyées au serveur."
                : $"{pending} en attente d'envoi, {rejected} refusée(s).";
        }
        catch (Exception)
        {
            // A read failure becomes an error toast instead of propagating out of the constructor
            // or the refresh command.
            _toast.Error("Lecture du journal des ventes impossible.");
        }
    }

    private void Reprint(LocalSaleRow? row)
    {
        if (row == null)
            return;
        // The cashier name on the reprint comes from the current session.
        var data = new ReceiptData(row.TicketNumber, row.CreatedLocal, _session.DisplayName,
            row.Lines, row.Total, row.PaymentLabel, row.Received, row.ChangeDue, row.CreatedOffline,
            row.AmoCovered, row.AmoPatient, row.AmoInsuredNumber);
        // Print returns null on success and otherwise an error message, which is shown as is.
        var error = _printer.Print(data);
        if (error == null)
            _toast.Success("Ticket " + row.TicketNumber + " réimprimé.");
        else
            _toast.Error(error);
    }
}

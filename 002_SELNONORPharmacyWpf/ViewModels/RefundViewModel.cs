/*
 * Drives the counter screen that takes products back from a recent sale made on this workstation
 * and refunds the patient. Load reads the local sales journal into _all, and ApplyFilter copies
 * the matching rows into Sales. Choosing a row runs OnSelected, which resets the form, reads the
 * pending request, local returns and local block reason, then starts LoadPreviewAsync to fetch the
 * server preview that fills Lines and Methods. AskConfirm and then ConfirmAsync, or ResendAsync,
 * send through RunAsync, which reports the outcome, prints the credit note and reloads the
 * journal. Derived texts and command states refresh only when RaiseState is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// One instance serves one visit to the screen; it keeps its own copy of the journal rows and the
/// selected sale's server preview.
/// </summary>
public sealed class RefundViewModel : ObservableObject
{
    /// <summary>
    /// Number of days of local journal that Load reads and that the empty-search message quotes;
    /// older sales are never listed here.
    /// </summary>
    public const int JournalDays = 10;
    /// <summary>
    /// Compared by string equality in DetailRequired and FullReason: picking it makes the detail
    /// mandatory, and the detail alone then becomes the reason.
    /// </summary>
    public const string OtherReason = "Autre motif (à préciser)";

    private readonly RefundService _refunds;
    private readonly SalesJournal _journal;
    private readonly ReceiptPrinter _printer;
    private readonly SessionState _session;
    private readonly ToastService _toast;
    /// <summary>
    /// Callback that leaves the screen, run by BackCommand, which stays disabled while IsBusy so a
    /// send in progress cannot be abandoned.
    /// </summary>
    private readonly Action _back;
    /// <summary>
    /// Server preview of the selected sale; null until LoadPreviewAsync succeeds on a returnable
    /// sale, and ShowForm, EstimatedAmount, AmoNote and MethodError all depend on it.
    /// </summary>
    private ReturnPreview? _preview;
    /// <summary>
    /// Bumped by every OnSelected; LoadPreviewAsync keeps the value it started with and drops its
    /// reply if the value has moved on, so a slow answer for an earlier sale never fills the
    /// current form.
    /// </summary>
    private int _loadToken;

    public RefundViewModel(
        RefundService refunds,
        SalesJournal journal,
        ReceiptPrinter printer,
        SessionState session,
        ToastService toast,
        Action back,
        string? selectSaleId = null)
    {
        _refunds = refunds;
        _journal = journal;
        _printer = printer;
        _session = session;
        _toast = toast;
        _back = back;

        // Read once here because the property is get-only; the permission is not re-read during
        // the screen's life.
        CanRefund = session.Has(RefundService.Permission);
        Sales = new ObservableCollection<LocalSaleRow>();
        Lines = new ObservableCollection<ReturnLineViewModel>();
        Methods = new ObservableCollection<RefundMethodOption>();

        BackCommand = new RelayCommand(_ => _back(), _ => !IsBusy);
        FindCommand = new RelayCommand(_ => Find());
        ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
        // Rerunning OnSelected on the same row resets the form and fetches the preview again,
        // which the Selected setter alone does not do for an unchanged row.
        RecheckCommand = new RelayCommand(_ => OnSelected(), _ => Selected != null && !IsChecking && !IsBusy);
        TakeAllCommand = new RelayCommand(_ => TakeAll(), _ => ShowForm && !IsBusy);
        AskConfirmCommand = new RelayCommand(_ => AskConfirm(), _ => CanAsk);
        CancelConfirmCommand = new RelayCommand(_ =>
        {
            IsConfirming = false;
            RaiseState();
        }, _ => IsConfirming && !IsBusy);
        // Checks the whole form again, not only IsConfirming, so a form that became invalid while
        // the question was shown cannot be sent.
        ConfirmCommand = new RelayCommand(_ => ConfirmAsync(), _ => IsConfirming && !IsBusy && CanAskIgnoringConfirm);
        ResendCommand = new RelayCommand(_ => ResendAsync(), _ => Pending is not null && !IsBusy);
        ReprintCommand = new RelayCommand(_ => Reprint(), _ => LastLocalReturn is not null && _printer.IsConfigured && !IsBusy);

        // Runs last because Load may set Selected, whose OnSelected calls RaiseState, which raises
        // CanExecuteChanged on every command; the commands must already exist.
        Load(selectSaleId);
    }

    // --------------------------------------------------------------- 1. liste

    private List<LocalSaleRow> _all = new();

    /// <summary>
    /// Same collection instance for the whole life of the view model; ApplyFilter clears and
    /// refills it in place.
    /// </summary>
    public ObservableCollection<LocalSaleRow> Sales { get; }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set
        {
            // A null from the binding becomes "" so ApplyFilter can always Trim it; each real
            // change refilters at once.
            if (SetProperty(ref _searchText, value ?? ""))
            {
                ApplyFilter();
            }
        }
    }

    private DateTime? _searchDate;
    public DateTime? SearchDate
    {
        get => _searchDate;
        set
        {
            // Only the calendar day of the chosen date is used when filtering.
            if (SetProperty(ref _searchDate, value))
            {
                ApplyFilter();
            }
        }
    }

    private string _searchInfo = "";
    public string SearchInfo { get => _searchInfo; private set => SetProperty(ref _searchInfo, value); }

    public RelayCommand FindCommand { get; }
    public RelayCommand ClearFiltersCommand { get; }
    public RelayCommand BackCommand { get; }

    public bool CanRefund { get; }
    /// <summary>
    /// Empty when the user holds the refund permission, so the view shows nothing.
    /// </summary>
    public string PermissionNote =>
        CanRefund
            ? ""
            : "Seul le titulaire peut rembourser une vente (droit pharmacy.sales.refund). "
            + "Vous pouvez consulter les ventes et réimprimer un avoir.";

    // ------------------------------------------------------------ 2. détail

    private LocalSaleRow? _selected;
    /// <summary>
    /// OnSelected runs only when the row actually changes; setting the same row again does nothing.
    /// </summary>
    public LocalSaleRow? Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                OnSelected();
            }
        }
    }

    public bool HasSelection => Selected is not null;
    public bool NoSelection => Selected is null;

    public string SelectedTitle => Selected is null ? "" : $"Ticket {Selected.TicketNumber}";
    /// <summary>
    /// Uses the invariant culture so the date keeps the dd/MM/yyyy HH:mm shape on any machine; the
    /// server number is appended only when the sale has one.
    /// </summary>
    public string SelectedSubtitle =>
        Selected is null
            ? ""
            : $"Vente du {Selected.CreatedLocal.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}, "
            + $"{Selected.PaymentLabel}, {Money.WithUnit(Selected.Total)}"
            + (Selected.ServerNumber is null ? "" : ", n° serveur " + Selected.ServerNumber);

    public ObservableCollection<ReturnLineViewModel> Lines { get; }

    private string _blockReason = "";
    /// <summary>
    /// Any non-empty text hides the form through ShowForm; it is set by the local check, a failed
    /// or refused server preview, or the offline check in AskConfirm.
    /// </summary>
    public string BlockReason { get => _blockReason; private set => SetProperty(ref _blockReason, value); }

    private bool _isChecking;
    /// <summary>
    /// True while the server preview is in flight; it hides the form and disables RecheckCommand.
    /// </summary>
    public bool IsChecking { get => _isChecking; private set => SetProperty(ref _isChecking, value); }

    private string _serverText = "";
    public string ServerText { get => _serverText; private set => SetProperty(ref _serverText, value); }

    private string _historyText = "";
    public string HistoryText { get => _historyText; private set => SetProperty(ref _historyText, value); }

    private PendingReturn? _pending;
    /// <summary>
    /// An earlier request that got no answer; while set, the form stays hidden and only
    /// ResendCommand can act on it.
    /// </summary>
    public PendingReturn? Pending { get => _pending; private set => SetProperty(ref _pending, value); }

    /// <summary>
    /// CreatedUtc is shown in local time; the text warns that no money should change hands until
    /// the server confirms.
    /// </summary>
    public string PendingText =>
        Pending is null
            ? ""
            : $"Demande de retour sans réponse du "
            + $"{Pending.CreatedUtc.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)}\u00A0: "
            + $"{Pending.Summary}. Ne rendez pas l'argent avant la confirmation. "
            + "Renvoyez la demande\u00A0: le serveur ne la fera qu'une fois.";

    /// <summary>
    /// Every condition must hold: a sale chosen, no block, no check running, a preview loaded, no
    /// pending request. Right after selecting, IsChecking is true, so this is false until the
    /// preview arrives.
    /// </summary>
    public bool ShowForm => Selected is not null && BlockReason.Length == 0 && !IsChecking && _preview is not null && Pending is null;

    public RelayCommand RecheckCommand { get; }
    public RelayCommand TakeAllCommand { get; }

    /// <summary>
    /// The last entry of the list the service returned for the sale; it is the return that Reprint
    /// prints.
    /// </summary>
    private LocalReturnRow? LastLocalReturn => _localReturns.Count == 0 ? null : _localReturns[^1];
    public bool HasLocalReturn => LastLocalReturn is not null;
    /// <summary>
    /// Empty unless the row has RefundedLocal; the pattern also covers a null Selected. TrimEnd
    /// removes a trailing period from the reason because one is added at the end.
    /// </summary>
    public string RefundDoneText
    {
        get
        {
            var row = Selected;
            if (row?.RefundedLocal is not DateTime done)
            {
                return "";
            }
            var text = "Entièrement reprise le " + done.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(row.RefundBy))
            {
                text += " par " + row.RefundBy;
            }
            if (row.CreditNoteNumber is not null)
            {
                text += ", avoir " + row.CreditNoteNumber;
            }
            if (!string.IsNullOrWhiteSpace(row.RefundReason))
            {
                text += ". Motif\u00A0: " + row.RefundReason.TrimEnd('.');
            }
            return text + ".";
        }
    }

    /// <summary>
    /// Replaced on every OnSelected; set to an empty array when nothing is selected.
    /// </summary>
    private IReadOnlyList<LocalReturnRow> _localReturns = Array.Empty<LocalReturnRow>();

    // ------------------------------------------------------------ 3. motif

    public IReadOnlyList<string> Reasons { get; } =
    [
        "Erreur sur le produit délivré",
        "Erreur de dosage ou de forme",
        "Le patient préfère une autre forme (sirop, comprimé)",
        "Ordonnance modifiée par le médecin",
        "Erreur de saisie à la caisse",
        "Le patient renonce à l'achat",
        OtherReason,
    ];

    private string? _selectedReason;
    public string? SelectedReason
    {
        get => _selectedReason;
        set
        {
            // Reason, detail and method setters all call RaiseState because the error texts,
            // ConfirmText and command states read them.
            if (SetProperty(ref _selectedReason, value))
            {
                RaiseState();
            }
        }
    }

    private string _reasonDetail = "";
    public string ReasonDetail
    {
        get => _reasonDetail;
        set
        {
            if (SetProperty(ref _reasonDetail, value ?? ""))
            {
                RaiseState();
            }
        }
    }

    /// <summary>
    /// Shown with an asterisk in DetailLabel when mandatory.
    /// </summary>
    public bool DetailRequired => SelectedReason == OtherReason;
    public string DetailLabel => DetailRequired ? "Précision du motif *" : "Précision du motif (facultatif)";

    /// <summary>
    /// The validation texts stay empty while the form is hidden, so a blocked sale shows no input
    /// errors.
    /// </summary>
    public string ReasonError => !ShowForm || SelectedReason is not null ? "" : "Choisissez le motif du retour.";
    /// <summary>
    /// The length is measured after trimming: "ab " trims to two characters and still gives the
    /// error.
    /// </summary>
    public string DetailError => !ShowForm || !DetailRequired || ReasonDetail.Trim().Length >= 3
        ? ""
        : "Précisez le motif (3 caractères au moins).";

    /// <summary>
    /// Sum of the lines' quantities, counted in sale units as ServerText tells the user.
    /// </summary>
    public int TotalQuantity => Lines.Sum(l => l.Quantity);
    public string QuantityError => !ShowForm || TotalQuantity != 0 ? "" : "Indiquez au moins une quantité à reprendre.";

    // Toutes les lignes entièrement reprises : le retour termine la vente.
    private bool Completes =>
        _preview is not null && Lines.Count > 0 && Lines.All(l => l.AlreadyReturned + l.Quantity >= l.Sold);

    // Estimation affichée : cette valeur n'est qu'un repère avant confirmation.
    private decimal EstimatedAmount
    {
        // The ceiling is what the patient paid and has not yet been refunded, never below zero:
        // PatientAmount 5000 with RefundedAmount 1200 leaves 3800.
        get
        {
            if (_preview is null)
            {
                return 0;
            }
            // When every line ends up fully taken back, the estimate is the whole remainder rather
            // than the sum of the lines.
            if (Completes)
            {
                return Math.Max(0, _preview.PatientAmount - _preview.RefundedAmount);
            }
            // Partial return: the line amounts are summed, rounded to a whole unit with halves
            // going up, then capped. Lines of 1250.5 and 800 give 2051; with a remainder of 2000
            // the estimate shows 2000.
            return Math.Min(
                Math.Round(Lines.Sum(l => l.Amount), 0, MidpointRounding.AwayFromZero),
                Math.Max(0, _preview.PatientAmount - _preview.RefundedAmount));
        }
    }

    public string AmountText => Money.WithUnit(EstimatedAmount);

    /// <summary>
    /// Shown only when part of the sale was covered under AMO, that is when AmoCoveredAmount is
    /// above zero.
    /// </summary>
    public string AmoNote
    {
        get
        {
            var p = _preview;
            return p is null || p.AmoCoveredAmount <= 0
                ? ""
                : $"Part AMO de la vente ({Money.WithUnit(p.AmoCoveredAmount)}) non rendue au patient. " +
                  "Retour complet\u00A0: la feuille AMO est annulée si elle n'est pas encore facturée. " +
                  "Retour partiel\u00A0: la feuille est signalée à revoir par le titulaire.";
        }
    }

    // ------------------------------------------------------- 4. remboursement

    public ObservableCollection<RefundMethodOption> Methods { get; }

    private RefundMethodOption? _selectedMethod;
    public RefundMethodOption? SelectedMethod
    {
        get => _selectedMethod;
        set
        {
            if (SetProperty(ref _selectedMethod, value))
            {
                RaiseState();
            }
        }
    }

    public string MethodError
    {
        get
        {
            if (!ShowForm)
            {
                return "";
            }
            if (SelectedMethod is null)
            {
                return "Choisissez comment le patient est remboursé.";
            }
            // A credit refund may not exceed what the patient still owes on the sale: estimate
            // 3000 against CreditRefundable 2000 gives this error, and CanAskIgnoringConfirm then
            // refuses the request.
            if (SelectedMethod.Value == CounterPaymentMethod.Credit
                && _preview is { } p && EstimatedAmount > p.CreditRefundable)
            {
                return "La dette du patient (" + Money.WithUnit(p.CreditRefundable)
                    + " encore dus sur cette vente) ne couvre pas ce montant\u00A0: choisissez un autre moyen.";
            }
            return "";
        }
    }

    private string _serverNoteCredit = "";
    /// <summary>
    /// Set by LoadPreviewAsync for a sale paid on credit whose debt is already settled.
    /// </summary>
    public string ServerNoteCredit { get => _serverNoteCredit; private set => SetProperty(ref _serverNoteCredit, value); }

    /// <summary>
    /// Explanatory text only; it changes nothing about what is sent.
    /// </summary>
    public string MethodNote =>
        SelectedMethod?.Value switch
        {
            null => "",
            CounterPaymentMethod.Cash =>
                "La sortie d'espèces est inscrite dans la caisse ouverte sur le serveur (une caisse doit être ouverte).",
            CounterPaymentMethod.Credit =>
                "La dette du patient diminue du montant repris (jamais en dessous de zéro)\u00A0; aucun argent n'est rendu.",
            _ =>
                "Le remboursement est inscrit dans la caisse ouverte sur le serveur (une caisse doit être ouverte).",
        };

    /// <summary>
    /// Text sent as the return reason. Reason "Erreur de saisie à la caisse" with detail "  double
    /// scan " gives the reason, a non-breaking space, a colon, then "double scan"; with OtherReason
    /// only the trimmed detail is kept.
    /// </summary>
    private string FullReason
    {
        get
        {
            var detail = ReasonDetail.Trim();
            if (SelectedReason is null)
            {
                return "";
            }
            if (SelectedReason == OtherReason)
            {
                return detail;
            }
            return detail.Length == 0 ? SelectedReason : SelectedReason + "\u00A0: " + detail;
        }
    }

    /// <summary>
    /// Repeats the rules behind the error texts so the buttons agree with what the screen shows;
    /// ConfirmAsync checks it again.
    /// </summary>
    private bool CanAskIgnoringConfirm =>
        ShowForm && CanRefund && !IsBusy && TotalQuantity > 0
        && SelectedReason is not null
        && (!DetailRequired || ReasonDetail.Trim().Length >= 3)
        && SelectedMethod is not null && MethodError.Length == 0;

    /// <summary>
    /// Adds the condition that no confirmation is already open, so the ask button greys out while
    /// the question is shown.
    /// </summary>
    private bool CanAsk => CanAskIgnoringConfirm && !IsConfirming;

    // --------------------------------------------------------- 5. confirmation

    public RelayCommand AskConfirmCommand { get; }

    private bool _isConfirming;
    public bool IsConfirming { get => _isConfirming; private set => SetProperty(ref _isConfirming, value); }

    /// <summary>
    /// Says "environ" because the amount is the estimate; the amount actually refunded comes from
    /// the server's answer.
    /// </summary>
    public string ConfirmText
    {
        get
        {
            var row = Selected;
            if (row is null || SelectedMethod is null)
            {
                return "";
            }
            var what = Completes ? "Reprendre tout ce qui reste de la vente" : $"Reprendre {TotalQuantity} unité(s)";
            var refund = SelectedMethod.Value == CounterPaymentMethod.Credit
                ? "diminuer la dette du patient d'environ " + Money.WithUnit(EstimatedAmount)
                : $"rendre environ {Money.WithUnit(EstimatedAmount)} ({SelectedMethod.Label})";
            return $"{what} du ticket {row.TicketNumber} et {refund}\u00A0? Les produits reviennent en stock. Cette action est définitive.";
        }
    }

    // --------------------------------------------------------- 6. enregistré

    private bool _isBusy;
    /// <summary>
    /// IsIdle is computed from IsBusy, so its change is raised here alongside it.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) { OnPropertyChanged(nameof(IsIdle)); } } }
    public bool IsIdle => !IsBusy;

    public RelayCommand CancelConfirmCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public RelayCommand ResendCommand { get; }
    public RelayCommand ReprintCommand { get; }

    /// <summary>
    /// Empty when a printer is configured; otherwise it warns that no credit note will be printed.
    /// </summary>
    public string PrinterNote =>
        _printer.IsConfigured ? "" : "Impression désactivée sur ce poste (appsettings.json, section Printer)\u00A0: l'avoir ne sera pas imprimé.";

    // ------------------------------------------------------------ comportement

    private void Load(string? selectSaleId)
    {
        // A failed journal read leaves an empty list and an error toast, so the screen still
        // opens.
        try
        {
            _all = _journal.Recent(JournalDays).ToList();
        }
        catch (Exception)
        {
            _all = new List<LocalSaleRow>();
            _toast.Error("Lecture du journal des ventes impossible.");
        }
        // The filter runs before selecting so the wanted row is already in Sales.
        ApplyFilter();

        if (selectSaleId is not null)
        {
            // An id missing from the last JournalDays days leaves Selected null.
            Selected = _all.FirstOrDefault(r => r.Id == selectSaleId);
        }
    }

    private void ApplyFilter()
    {
        // The typed text is matched against the ticket number, and also against the server number
        // when the sale has one.
        var text = SearchText.Trim();
        IEnumerable<LocalSaleRow> query = _all;
        if (text.Length > 0)
        {
            query = query.Where(r => Code128.Matches(r.TicketNumber, text)
                || (r.ServerNumber is not null && Code128.Matches(r.ServerNumber, text)));
        }
        if (SearchDate is { } day)
        {
            query = query.Where(r => r.CreatedLocal.Date == day.Date);
        }

        // The selection is noted before the list is rebuilt; a sale hidden by the filter is
        // deselected so the detail never shows a row absent from the list.
        var selected = Selected;
        Sales.Clear();
        foreach (var row in query)
        {
            Sales.Add(row);
        }
        if (selected is not null && !Sales.Contains(selected))
        {
            Selected = null;
        }
        // Message shown only when nothing matches, pointing to where sales from other workstations
        // are handled.
        SearchInfo = Sales.Count == 0
            ? $"Aucune vente de ce poste ne correspond (journal des {JournalDays} derniers jours). " +
              "Une vente d'un autre poste se rembourse depuis l'application web."
            : "";
    }

    /// <summary>
    /// A search that leaves exactly one sale selects it directly.
    /// </summary>
    private void Find()
    {
        ApplyFilter();
        if (Sales.Count == 1)
        {
            Selected = Sales[0];
        }
    }

    /// <summary>
    /// Writes the fields and not the properties so ApplyFilter runs once instead of three times;
    /// the two notifications are raised by hand.
    /// </summary>
    private void ClearFilters()
    {
        _searchText = "";
        _searchDate = null;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SearchDate));
        ApplyFilter();
    }

    /// Nouvelle vente choisie (ou liste rechargée) : on reprend l'issue ancrée
    /// dans le journal — « en attente » si une demande attend toujours sa
    /// réponse —, puis la vente est relue sur le serveur.
    private void OnSelected()
    {
        // Bumped first so any preview still in flight for the previous choice is ignored.
        _loadToken++;
        IsConfirming = false;
        // Fields are written directly to avoid a RaiseState per setter; a single RaiseState
        // follows once the new state is known.
        _selectedReason = null;
        _reasonDetail = "";
        OnPropertyChanged(nameof(SelectedReason));
        OnPropertyChanged(nameof(ReasonDetail));
        _preview = null;
        Lines.Clear();
        Methods.Clear();
        _selectedMethod = null;
        OnPropertyChanged(nameof(SelectedMethod));
        ServerText = "";
        HistoryText = "";
        ServerNoteCredit = "";
        IsChecking = false;

        // With nothing selected, everything tied to a sale is cleared and no server call is made.
        if (Selected is not { } row)
        {
            BlockReason = "";
            Pending = null;
            _localReturns = Array.Empty<LocalReturnRow>();
            RaiseState();
            return;
        }

        // Local facts are read and shown before the server call, so a pending request or local
        // block is visible at once.
        Pending = _refunds.GetPending(row);
        _localReturns = _refunds.LocalReturns(row);
        BlockReason = _refunds.LocalBlockReason(row, CanRefund) ?? "";
        RaiseState();

        // The preview is fetched even when a request is pending, but ShowForm keeps the form
        // hidden while Pending is set.
        if (BlockReason.Length == 0)
        {
            // Not awaited; the token passed in lets the method recognise when its reply is stale.
            _ = LoadPreviewAsync(row, _loadToken);
        }
    }

    private async Task LoadPreviewAsync(LocalSaleRow row, int token)
    {
        IsChecking = true;
        ServerText = "Lecture de la vente sur le serveur…";
        RaiseState();

        PharmacyApi.ReturnPreviewResult result;
        try
        {
            result = await _refunds.PreviewAsync(row);
        }
        catch (Exception)
        {
            // An exception becomes a failed result, so it is shown as a BlockReason like any
            // server error.
            result = new PharmacyApi.ReturnPreviewResult(null, "erreur inattendue", null);
        }

        // Autre vente choisie entre-temps : réponse périmée, ignorée.
        if (token != _loadToken)
        {
            return;
        }
        // Cleared only for the current token; a stale reply returns earlier and leaves the newer
        // load's state alone.
        IsChecking = false;

        var p = result.Preview;
        if (p is null)
        {
            BlockReason = "Vente non lue sur le serveur\u00A0: " + result.Error;
            ServerText = "";
            RaiseState();
            return;
        }

        // Lists earlier returns with their local time and amount; empty when there were none.
        HistoryText = p.Returns.Length == 0
            ? ""
            : "Retours déjà faits\u00A0: " + string.Join(", ", p.Returns.Select(r =>
                r.Number + " le " + r.CreatedAt.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture)
                + " (" + Money.WithUnit(r.Amount) + ")"));

        // The server refuses a new return; when the sale is fully refunded there, the local
        // journal is marked as well.
        if (!p.CanReturn)
        {
            BlockReason = p.BlockReason ?? "Plus aucun retour possible sur cette vente.";
            ServerText = "";
            if (p.Status == "Refunded")
            {
                _refunds.MarkRefundedElsewhere(row);
            }
            RaiseState();
            return;
        }

        _preview = p;
        // Per medication, the largest UnitsPerQuantity among the sale lines, with at least 1:
        // values 0 and 10 give 10, and a medication absent from the sale uses 1.
        var unitsPerQuantity = row.Lines
            .GroupBy(l => l.MedicationId)
            .ToDictionary(g => g.Key, g => g.Max(l => Math.Max(1, l.UnitsPerQuantity)));
        foreach (var line in p.Lines)
        {
            var units = unitsPerQuantity.TryGetValue(line.MedicationId, out var u) ? u : 1;
            Lines.Add(new ReturnLineViewModel(line, units, OnQuantityChanged));
        }

        foreach (var method in RefundService.MethodsFor(p))
        {
            Methods.Add(new RefundMethodOption(method, RefundService.RefundLabel(method)));
        }
        // Defaults to the sale's own payment method when it is offered, else to cash; if neither
        // is offered it stays null and MethodError asks for a choice.
        _selectedMethod = Methods.FirstOrDefault(m => m.Value.ToString() == row.PaymentMethod)
            ?? Methods.FirstOrDefault(m => m.Value == CounterPaymentMethod.Cash);
        if (row.PaymentMethod == "Credit" && p.CreditRefundable <= 0)
        {
            ServerNoteCredit = "Vente à crédit dont la dette est déjà réglée\u00A0: remboursez en argent réel (espèces, mobile money ou carte).";
        }
        // Written as a field above, so the change is raised once here.
        OnPropertyChanged(nameof(SelectedMethod));

        ServerText = $"Vente {p.Number}\u00A0: retour possible jusqu'au " +
                     $"{p.Deadline.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}. " +
                     "Quantités en unités de vente.";
        RaiseState();
    }

    /// <summary>
    /// Passed to every line; any quantity change closes an open confirmation so the question never
    /// describes old quantities.
    /// </summary>
    private void OnQuantityChanged()
    {
        if (IsConfirming)
        {
            IsConfirming = false;
        }
        RaiseState();
    }

    /// <summary>
    /// Touches only editable lines and sets each to its Returnable quantity.
    /// </summary>
    private void TakeAll()
    {
        foreach (var line in Lines.Where(l => l.CanEdit))
        {
            line.Quantity = line.Returnable;
        }
    }

    /// <summary>
    /// The network check happens only at this step; when offline the BlockReason hides the form
    /// until the sale is selected again or RecheckCommand runs.
    /// </summary>
    private void AskConfirm()
    {
        if (!CanAsk)
        {
            return;
        }
        if (!_refunds.IsOnline)
        {
            BlockReason = "Pas de réseau\u00A0: un retour se fait en ligne seulement. Réessayez quand la connexion revient.";
            RaiseState();
            return;
        }
        IsConfirming = true;
        RaiseState();
    }

    /// <summary>
    /// The guards are repeated because this can run from the command even if state changed after
    /// CanExecute was last evaluated.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (!IsConfirming || !CanAskIgnoringConfirm)
        {
            return;
        }
        if (Selected is not { } row || SelectedMethod is not { } method)
        {
            return;
        }
        // Only lines with a positive quantity are sent, and the estimate is taken before the
        // await.
        var choices = Lines.Where(l => l.Quantity > 0)
            .Select(l => new ReturnChoice(l.MedicationId, l.Name, l.Quantity, l.UnitRefund))
            .ToList();
        var estimated = EstimatedAmount;
        await RunAsync(row, () => _refunds.ReturnAsync(
            row, choices, FullReason, method.Value, _session.DisplayName, estimated));
    }

    private async Task ResendAsync()
    {
        if (Selected is not { } row || Pending is null)
        {
            return;
        }
        await RunAsync(row, () => _refunds.ResendPendingAsync(row, _session.DisplayName));
    }

    /// <summary>
    /// Shared by first sends and resends: marks the screen busy, reports the outcome, prints the
    /// credit note for a completed return, and always reloads.
    /// </summary>
    private async Task RunAsync(LocalSaleRow row, Func<Task<RefundOutcome>> send)
    {
        IsBusy = true;
        RaiseState();
        try
        {
            var outcome = await send();
            if (outcome.Done)
            {
                _toast.Success(outcome.Message);
                if (outcome.Return is LocalReturnRow r)
                {
                    // The second argument is true only for a cash return whose Amount exceeds
                    // CreditAmount, for example Amount 3000 with CreditAmount 0.
                    var printError = _printer.PrintCreditNote(BuildCreditNote(row, r), r.Method == "Cash" && r.Amount > r.CreditAmount);
                    if (printError is not null)
                    {
                        _toast.Error(printError);
                    }
                }
            }
            else
            {
                _toast.Error(outcome.Message);
            }
        }
        catch (Exception)
        {
            // The message tells the user not to give money back and to reopen the sale to check
            // for a pending request.
            _toast.Error(
                "Retour interrompu par une erreur inattendue. Ne rendez pas l'argent\u00A0: rouvrez la vente pour voir si une demande attend sa réponse.");
        }
        finally
        {
            // Runs on success, refusal and exception alike: it leaves confirmation and reloads the
            // journal, reselecting the sale so its pending request and returns show the new
            // result.
            IsBusy = false;
            IsConfirming = false;
            Load(row.Id);
            RaiseState();
        }
    }

    /// <summary>
    /// Prints the sale's last local return again, always passing false as the second argument.
    /// </summary>
    private void Reprint()
    {
        if (Selected is not { } row || LastLocalReturn is not { } r)
        {
            return;
        }
        var error = _printer.PrintCreditNote(BuildCreditNote(row, r), false);
        if (error is null)
        {
            _toast.Success("Avoir " + r.Number + " réimprimé.");
        }
        else
        {
            _toast.Error(error);
        }
    }

    /// <summary>
    /// Merges the return row with the sale's ticket data; the method label comes from the same
    /// mapping the sale list uses.
    /// </summary>
    private static CreditNoteData BuildCreditNote(LocalSaleRow row, LocalReturnRow r)
    {
        return new CreditNoteData(
            CreditNoteNumber: r.Number,
            LocalTime: r.CreatedLocal,
            Seller: r.Seller,
            TicketNumber: row.TicketNumber,
            ServerNumber: row.ServerNumber,
            SaleLocalTime: row.CreatedLocal,
            Lines: r.Lines.Select(l => new CounterSaleLine(l.MedicationId, l.Name, l.Quantity, l.UnitRefund, 1)).ToList(),
            RefundAmount: r.Amount,
            CreditAmount: r.CreditAmount,
            RefundMethodLabel: LocalSaleRow.PaymentLabelFor(r.Method),
            Reason: r.Reason,
            CompletesSale: r.CompletesSale);
    }

    /// <summary>
    /// The derived properties raise no notifications of their own, so every state change must end
    /// here; a new derived property or command must be added to this list or the view will not
    /// refresh it.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(NoSelection));
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(SelectedSubtitle));
        OnPropertyChanged(nameof(PendingText));
        OnPropertyChanged(nameof(HasLocalReturn));
        OnPropertyChanged(nameof(RefundDoneText));
        OnPropertyChanged(nameof(ShowForm));
        OnPropertyChanged(nameof(DetailRequired));
        OnPropertyChanged(nameof(DetailLabel));
        OnPropertyChanged(nameof(ReasonError));
        OnPropertyChanged(nameof(DetailError));
        OnPropertyChanged(nameof(TotalQuantity));
        OnPropertyChanged(nameof(QuantityError));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(AmoNote));
        OnPropertyChanged(nameof(MethodError));
        OnPropertyChanged(nameof(MethodNote));
        OnPropertyChanged(nameof(ConfirmText));
        BackCommand.RaiseCanExecuteChanged();
        RecheckCommand.RaiseCanExecuteChanged();
        TakeAllCommand.RaiseCanExecuteChanged();
        AskConfirmCommand.RaiseCanExecuteChanged();
        CancelConfirmCommand.RaiseCanExecuteChanged();
        ConfirmCommand.RaiseCanExecuteChanged();
        ResendCommand.RaiseCanExecuteChanged();
        ReprintCommand.RaiseCanExecuteChanged();
    }
}

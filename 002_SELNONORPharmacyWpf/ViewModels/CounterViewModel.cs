/*
 * Runs the pharmacy counter's sale screen: a search term filters the locally cached catalogue into
 * Results, commands turn results into Cart lines, and every cart change refreshes the derived
 * totals and starts an interaction check against the server. The catalogue is reloaded only when
 * the API reports a new stamp, and lines already in the cart are then rebound to the fresh product
 * objects. Payment method, selected patient, the AMO third-party-payment checklist and unresolved
 * interaction alerts all feed CanCheckout. Checkout hands a snapshot of the lines to
 * CounterService.RecordSale, prints the receipt, adjusts the cached stock and credit balance, then
 * ResetSale starts the next sale. RefreshTotals is the one place that raises change notifications
 * for the computed properties, so any new input that affects them must call it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Desktop.Core.Services;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// POS screen: scan/search a product, build the cart, cash in. A sale recorded while the
/// network is down is kept on this device and sent when the network comes back.
/// </summary>
public sealed class CounterViewModel : ObservableObject
{
    // Caps the result list so the counter screen stays light; typing more letters narrows it.
    private const int MaxResults = 30;

    // An interaction check never holds the sale up for longer than this.
    private static readonly TimeSpan InteractionTimeout = TimeSpan.FromSeconds(6);

    private readonly PharmacyApi _api;
    private readonly CounterService _counter;
    private readonly SyncService _sync;
    private readonly ToastService _toast;
    private readonly ReceiptPrinter _printer;
    private readonly SessionState _session;
    /// <summary>
    /// Receipt of the most recent sale, kept after ResetSale so it can be reprinted. It is null
    /// until the first successful checkout, which keeps ReprintLastCommand disabled.
    /// </summary>
    private ReceiptData? _lastReceipt;

    /// <summary>
    /// In-memory copy of the catalogue that searches run against. EnsureFreshCatalog replaces it
    /// whenever the API's stamp differs from _catalogStamp.
    /// </summary>
    private List<MedicationItem> _catalog;
    /// <summary>
    /// Local patient list. ApplyPatientSearch reloads it when the term reaches exactly two
    /// characters or when the list is empty.
    /// </summary>
    private List<PatientItem> _patients;
    /// <summary>
    /// Stamp of the catalogue now held in _catalog. Comparing it with == on a nullable DateTime
    /// means null against null counts as unchanged.
    /// </summary>
    private DateTime? _catalogStamp;

    // The last interaction check that was asked for. A check started for an older cart
    // whose answer comes back after a newer one was asked is thrown away, not applied.
    private int _interactionRequest;
    /// <summary>
    /// Comma-joined, sorted, distinct product ids of the last cart whose check result was applied.
    /// For example, ids 7, 3, 7 give "3,7". It is reset to "" whenever a check could not run, so
    /// the next cart change asks the server again.
    /// </summary>
    private string _interactionSignature = "";

    private bool _checkingInteractions;
    private PaymentOption _selectedPayment;

    public CounterViewModel(PharmacyApi api, CounterService counter, SyncService sync,
        ToastService toast, ReceiptPrinter printer, SessionState session)
    {
        _api = api;
        _counter = counter;
        _sync = sync;
        _toast = toast;
        _printer = printer;
        _session = session;

        // The catalogue and its stamp are read together, so the first ApplySearch finds the stamp
        // unchanged and does not reload straight away.
        _catalog = api.LoadCatalog();
        _catalogStamp = api.CatalogUpdatedUtc();
        _patients = api.LoadPatients();
        PatientResults = new ObservableCollection<PatientItem>();

        Results = new ObservableCollection<MedicationItem>();
        Cart = new ObservableCollection<CounterCartLine>();
        // CollectionChanged fires on add, remove and clear, but not when a line's quantity or unit
        // changes. That is why the line commands below call RefreshTotals themselves.
        Cart.CollectionChanged += (_, _) => RefreshTotals();
        Interactions = new ObservableCollection<InteractionRow>();
        // Registered after the totals handler, so totals are already current when the interaction
        // check starts. The check depends only on which products are present, so quantity changes
        // never need it.
        Cart.CollectionChanged += (_, _) => CheckInteractions();

        // The first entry, cash, is the default payment, and ResetSale returns to it after every
        // sale.
        PaymentOptions = new[]
        {
            new PaymentOption(CounterPaymentMethod.Cash, "Espèces"),
            new PaymentOption(CounterPaymentMethod.OrangeMoney, "Orange Money"),
            new PaymentOption(CounterPaymentMethod.Wave, "Wave"),
            new PaymentOption(CounterPaymentMethod.Card, "Carte"),
            new PaymentOption(CounterPaymentMethod.Credit, "Crédit patient"),
        };
        _selectedPayment = PaymentOptions[0];

        AddCommand = new RelayCommand(param =>
        {
            if (param is MedicationItem item) AddToCart(item);
        });
        AddFirstCommand = new RelayCommand(_ => AddFirstOrScanned());
        ClearSearchCommand = new RelayCommand(_ => Search = "");

        IncreaseCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line)
            {
                // Same set of products, so no interaction check is needed. Only the totals change,
                // and they are refreshed by hand because a quantity change raises no collection
                // event.
                line.Quantity++;
                RefreshTotals();
            }
        });
        DecreaseCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line) DecreaseOrRemove(line);
        });
        RemoveCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line) Cart.Remove(line);
        });
        // Changing a line's unit changes its price and line total, so the totals are refreshed.
        // The same applies to the blister and unit commands below.
        SetPackCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line)
            {
                line.Unit = SaleUnit.Pack;
                RefreshTotals();
            }
        });
        SetBlisterCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line)
            {
                line.Unit = SaleUnit.Blister;
                RefreshTotals();
            }
        });
        SetUnitCommand = new RelayCommand(param =>
        {
            if (param is CounterCartLine line)
            {
                line.Unit = SaleUnit.Unit;
                RefreshTotals();
            }
        });
        ToggleLastUnitCommand = new RelayCommand(_ =>
        {
            // The unit toggle applies to the line just added.
            var line = Cart.LastOrDefault();
            // Only a breakable line can switch units. NextUnit gives the unit that follows the
            // current one.
            if (line is { IsBreakable: true })
            {
                line.Unit = line.NextUnit;
                RefreshTotals();
            }
        });
        // The CanExecute state is re-evaluated through RaiseCanExecuteChanged in RefreshTotals, so
        // the button follows the cart's emptiness.
        ClearCartCommand = new RelayCommand(_ => ResetSale(), _ => Cart.Count > 0);
        // Fills in the patient's share (after AMO), not the gross total. The setter then parses
        // this text back through ParseAmount, so the Money.Amount format must stay readable by
        // that parser.
        ExactAmountCommand = new RelayCommand(_ => AmountReceivedText = Money.Amount(AmountDue));
        // Checkout raises CanExecuteChanged after storing a receipt, because neither input to this
        // condition is watched elsewhere.
        ReprintLastCommand = new RelayCommand(_ => ReprintLast(),
            _ => _lastReceipt is not null && _printer.IsConfigured);
        SelectPatientCommand = new RelayCommand(param =>
        {
            if (param is PatientItem p) SelectPatient(p);
        });
        ClearPatientCommand = new RelayCommand(_ => SelectPatient(null), _ => SelectedPatient is not null);
        CheckoutCommand = new RelayCommand(_ => Checkout(), _ => CanCheckout);
        AcknowledgeInteractionCommand = new RelayCommand(param =>
        {
            if (param is InteractionRow row) row.Acknowledge();
        });
        ReloadCatalogCommand = new RelayCommand(async _ =>
        {
            Busy = true;
            BusyText = "Mise à jour du catalogue…";
            // A null count means the refresh failed, and the local catalogue stays as it was. The
            // default token means the call is never cancelled from here.
            var (count, reason) = await _api.RefreshCatalogWithReasonAsync(default);
            Busy = false;
            if (count is null)
            {
                _toast.Error((reason ?? "Serveur injoignable.")
                    + " Le catalogue hors ligne reste celui de la dernière synchro.");
                return;
            }

            // Forced, because the stamp may read the same after the refresh. The following
            // ApplySearch then finds the stamp matching and does not reload a second time.
            EnsureFreshCatalog(force: true);
            ApplySearch();
            RefreshTotals();
            _toast.Success($"Catalogue à jour\u00A0: {count} références.");
        });

        UpdateCatalogNote();
        // With an empty term this fills Results with the first 30 active products, in-stock first.
        ApplySearch();
    }

    public ObservableCollection<MedicationItem> Results { get; }
    public ObservableCollection<CounterCartLine> Cart { get; }
    public IReadOnlyList<PaymentOption> PaymentOptions { get; }
    public ObservableCollection<PatientItem> PatientResults { get; }
    public RelayCommand SelectPatientCommand { get; }
    public RelayCommand ReprintLastCommand { get; }
    public string PrinterNote => _printer.IsConfigured
        ? "Tickets imprimés sur\u00A0: " + _printer.TargetLabel + "."
        : "Impression des tickets désactivée (appsettings.json, section Printer, Mode None).";
    public RelayCommand ClearPatientCommand { get; }

    public RelayCommand AddCommand { get; }
    public RelayCommand AddFirstCommand { get; }
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand IncreaseCommand { get; }
    public RelayCommand DecreaseCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand SetPackCommand { get; }
    public RelayCommand SetBlisterCommand { get; }
    public RelayCommand SetUnitCommand { get; }
    public RelayCommand ToggleLastUnitCommand { get; }
    public RelayCommand ClearCartCommand { get; }
    public RelayCommand ExactAmountCommand { get; }
    public RelayCommand CheckoutCommand { get; }
    public RelayCommand ReloadCatalogCommand { get; }
    public ObservableCollection<InteractionRow> Interactions { get; }
    public RelayCommand AcknowledgeInteractionCommand { get; }

    /// <summary>
    /// Computed from the collection, so ApplyInteractions raises its change notification
    /// explicitly.
    /// </summary>
    public bool HasInteractions => Interactions.Count > 0;

    /// <summary>True while the server is being asked for interactions.</summary>
    public bool CheckingInteractions
    {
        get => _checkingInteractions;
        // Refreshing totals here re-evaluates CanCheckout and CheckoutHint each time a check
        // starts or ends, and cash-in stays blocked while the flag is on.
        private set { if (SetProperty(ref _checkingInteractions, value)) RefreshTotals(); }
    }

    private string _interactionNote = "";
    public string InteractionNote { get => _interactionNote; private set => SetProperty(ref _interactionNote, value); }

    /// <summary>Alerts still awaiting a decision. Cash-in is blocked until this is zero.</summary>
    public int PendingInteractionCount => Interactions.Count(i => !i.IsResolved);
    public string InteractionPendingText => PendingInteractionCount switch
    {
        0 => "",
        1 => "Encaissement en attente\u00A0: 1 alerte à traiter ci-dessus.",
        _ => $"Encaissement en attente\u00A0: {PendingInteractionCount} alertes à traiter ci-dessus.",
    };

    private string _search = "";
    public string Search
    {
        get => _search;
        // Every keystroke reruns ApplySearch, which also checks the catalogue stamp first.
        set { if (SetProperty(ref _search, value)) ApplySearch(); }
    }

    private string _catalogNote = "";
    public string CatalogNote { get => _catalogNote; private set => SetProperty(ref _catalogNote, value); }

    public PaymentOption SelectedPayment
    {
        get => _selectedPayment;
        set
        {
            // IsCash and IsCredit are not in RefreshTotals' list, so they are raised here before
            // the totals that depend on them.
            if (SetProperty(ref _selectedPayment, value))
            {
                OnPropertyChanged(nameof(IsCash));
                OnPropertyChanged(nameof(IsCredit));
                RefreshTotals();
            }
        }
    }

    public bool IsCash => SelectedPayment.Method == CounterPaymentMethod.Cash;

    private string _amountReceivedText = "";
    public string AmountReceivedText
    {
        get => _amountReceivedText;
        set { if (SetProperty(ref _amountReceivedText, value)) RefreshTotals(); }
    }

    /// <summary>
    /// Total adds line totals. ItemCount adds raw quantities, whatever unit each line is sold in.
    /// </summary>
    public decimal Total => Cart.Sum(l => l.LineTotal);
    public string TotalText => Money.WithUnit(Total);
    public int ItemCount => Cart.Sum(l => l.Quantity);

    private string _patientSearch = "";
    public string PatientSearch
    {
        get => _patientSearch;
        set { if (SetProperty(ref _patientSearch, value)) ApplyPatientSearch(); }
    }

    public string PatientNote
    {
        get
        {
            if (_patients.Count == 0) return "Aucun patient sur ce poste\u00A0: synchronisez en ligne pour charger les fiches.";
            // The "not found" note appears only once at least two characters have been typed and
            // nothing matched.
            if (PatientSearch.Trim().Length < 2 || PatientResults.Count > 0) return "";
            return "Aucun patient trouvé. Créez la fiche dans Pharméo web, puis synchronisez.";
        }
    }

    private PatientItem? _selectedPatient;

    public PatientItem? SelectedPatient
    {
        get => _selectedPatient;
        private set
        {
            // Set only through SelectPatient, which also resets the AMO state that depends on the
            // patient.
            if (SetProperty(ref _selectedPatient, value))
            {
                OnPropertyChanged(nameof(HasPatient));
                OnPropertyChanged(nameof(HasNoPatient));
                OnPropertyChanged(nameof(CanApplyAmo));
                OnPropertyChanged(nameof(PatientAmoText));
                ClearPatientCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasPatient => SelectedPatient is not null;
    public bool HasNoPatient => SelectedPatient is null;
    public bool CanApplyAmo => SelectedPatient?.HasInsurer == true;
    public string PatientAmoText => SelectedPatient is { } p
        ? p.HasInsurer
            ? string.IsNullOrWhiteSpace(p.InsuredNumber)
                ? "Assuré AMO, numéro d'assuré manquant sur la fiche."
                : "Assuré AMO n°\u00A0" + p.InsuredNumber.Trim()
            : "Pas d'organisme AMO sur la fiche\u00A0: vente sans tiers payant."
        : "";

    private bool _applyAmo;

    /// <summary>
    /// Whether this sale is a third-party-payment sale for the AMO patient. The insurer pays
    /// its share, the patient the rest, and the AMO checklist must be complete to cash in.
    /// </summary>
    public bool ApplyAmo
    {
        get => _applyAmo;
        set
        {
            // Asking for AMO without an insurer on the patient is coerced to off. Turning it off
            // clears both checklist boxes through their setters.
            if (value && !CanApplyAmo) value = false;
            if (SetProperty(ref _applyAmo, value))
            {
                if (!value)
                {
                    AmoPrescriptionChecked = false;
                    AmoSignatureChecked = false;
                }

                RefreshTotals();
            }
        }
    }

    private bool _amoPrescriptionChecked;

    /// <summary>The prescriber, the date and the mandatory stamp were looked at on the sheet.</summary>
    public bool AmoPrescriptionChecked
    {
        get => _amoPrescriptionChecked;
        set { if (SetProperty(ref _amoPrescriptionChecked, value)) RefreshTotals(); }
    }

    private bool _amoSignatureChecked;

    /// <summary>The completed quote sheet was signed by the insured patient.</summary>
    public bool AmoSignatureChecked
    {
        get => _amoSignatureChecked;
        set { if (SetProperty(ref _amoSignatureChecked, value)) RefreshTotals(); }
    }

    /// <summary>What the AMO pays for this sale, capped at the total.</summary>
    public decimal AmoCovered => ApplyAmo ? Math.Min(Cart.Sum(l => l.AmoShare), Total) : 0;

    public string AmoCoveredText => Money.WithUnit(AmoCovered);

    /// <summary>
    /// Counts cart lines not covered by AMO, and only while AMO is applied.
    /// </summary>
    public int AmoOffListCount => ApplyAmo ? Cart.Count(l => !l.IsAmoCovered) : 0;

    public string AmoOffListText => AmoOffListCount == 0
        ? ""
        : $"{AmoOffListCount} produit(s) hors liste AMO, à la charge du patient.";

    /// <summary>What the insured patient pays after the AMO share.</summary>
    public decimal AmountDue => Total - AmoCovered;

    public string AmountDueText => Money.WithUnit(AmountDue);

    /// <summary>The AMO checklist, and what is still missing per box.</summary>
    public IReadOnlyList<AmoCheck> AmoChecks
    {
        get
        {
            // Empty when AMO is off, so FirstAmoMissing is null and the checklist never blocks.
            // The order matters, because the hint shows the fix of the first failing box.
            if (!ApplyAmo) return Array.Empty<AmoCheck>();
            var patient = SelectedPatient;
            return new[]
            {
                new AmoCheck("Organisme (INPS, CMSS ou assureur)",
                    patient?.HasInsurer == true, "Renseignez l'organisme dans la fiche patient."),
                new AmoCheck("Numéro d'assuré", !string.IsNullOrWhiteSpace(patient?.InsuredNumber),
                    "Renseignez le numéro d'assuré dans la fiche patient."),
                new AmoCheck("Au moins un produit sur la liste AMO", Cart.Sum(l => l.AmoShare) > 0,
                    AmoCoveredFix()),
                new AmoCheck("Ordonnance conforme (prescripteur, date, cachet)",
                    AmoPrescriptionChecked, "Vérifiez l'ordonnance puis cochez la case."),
                new AmoCheck("Feuille signée par l'assuré", AmoSignatureChecked,
                    "Faites signer la feuille puis cochez la case."),
            };
        }
    }

    /// <summary>Why nothing in the cart is covered, and where to fix it.</summary>
    private string AmoCoveredFix()
    {
        // Looks for the first line that is flagged as AMO-covered but has no AMO base. If none
        // exists, no line could be covered, so removing AMO is suggested. Otherwise the message
        // depends on whether the product has an AMO code at all.
        var ineligible = Cart.FirstOrDefault(l => l.Medication.CoveredByAmo && !l.Medication.HasAmoBase);
        if (ineligible is null) return "Aucun produit du panier n'est pris en charge\u00A0: retirez l'AMO.";
        if (!string.IsNullOrWhiteSpace(ineligible.Medication.AmoCode))
            return $"Le code AMO {ineligible.Medication.AmoCode} de {ineligible.BaseName} n'a pas de "
                + "base dans la liste AMO importée\u00A0: vérifiez la liste (web), puis "
                + "«\u00A0Mettre à jour\u00A0» le catalogue.";
        return ineligible.BaseName + " est marqué AMO mais n'a pas de code AMO\u00A0: renseignez-le dans "
            + "la fiche (web), puis «\u00A0Mettre à jour\u00A0» le catalogue.";
    }

    private AmoCheck? FirstAmoMissing => AmoChecks.FirstOrDefault(c => !c.Ok);

    /// <summary>
    /// Re-parsed from the text on every read, so an unreadable entry counts as 0 received.
    /// </summary>
    public decimal AmountReceived => ParseAmount(AmountReceivedText);

    /// <summary>
    /// For example, 2500 due and 3000 received gives 500 change. Underpayment clamps to 0, and
    /// non-cash methods always give 0.
    /// </summary>
    public decimal ChangeDue => IsCash ? Math.Max(0, AmountReceived - AmountDue) : 0;
    public string ChangeDueText => Money.WithUnit(ChangeDue);

    public bool IsCredit => SelectedPayment.Method == CounterPaymentMethod.Credit;

    /// <summary>True when the credit cap forbids this sale right now.</summary>
    public bool CreditOverLimit => IsCredit
        && SelectedPatient is { CreditLimit: { } limit }
        && SelectedPatient.CreditBalance + AmountDue > limit;

    /// <summary>The account line shown on the payment panel for a "Crédit patient" sale.</summary>
    public string CreditInfoText => IsCredit && SelectedPatient is { } p
        ? "Doit déjà " + Money.WithUnit(p.CreditBalance)
          + ". Après cette vente\u00A0: " + Money.WithUnit(p.CreditBalance + AmountDue)
          + (p.CreditLimit is { } l ? ", plafond " + Money.WithUnit(l) + "." : ".")
        : IsCredit
            ? "Choisissez le patient\u00A0: le crédit est noté sur son compte."
            : "";

    public string CheckoutHint
    {
        get
        {
            // The checks follow the same order as CanCheckout, and the first failing condition
            // wins. When CanCheckout is false but no case here applies, such as a non-AMO cart
            // totalling 0, the text is empty and Checkout falls back to a generic message.
            if (Cart.Count == 0) return "Ajoutez au moins un produit.";
            if (CheckingInteractions) return "Vérification des interactions en cours…";
            if (PendingInteractionCount > 0)
                return "Interactions\u00A0: traitez les alertes au-dessus du panier.";
            if (IsCredit && SelectedPatient is null) return "Crédit\u00A0: choisissez d'abord le patient.";
            if (CreditOverLimit && _sync.IsOnline)
                return "Plafond de crédit dépassé\u00A0: encaissez une partie autrement ou relevez le plafond (web).";
            if (FirstAmoMissing is { } amo) return "AMO\u00A0: " + amo.Fix;
            if (ApplyAmo && AmountDue <= 0) return "Part patient nulle\u00A0: encaissement impossible au comptoir, retirez l'AMO.";
            if (IsCash && AmountReceived < AmountDue)
                return ApplyAmo ? "Saisissez le montant reçu (au moins la part patient)."
                               : "Saisissez le montant reçu (au moins le total).";
            return "";
        }
    }

    public bool CanCheckout => Cart.Count > 0
        && !CheckingInteractions
        && PendingInteractionCount == 0
        && (!IsCredit || (SelectedPatient is not null && (!CreditOverLimit || !_sync.IsOnline)))
        && FirstAmoMissing is null
        && AmountDue > 0
        && (!IsCash || AmountReceived >= AmountDue);

    private bool _busy;
    public bool Busy { get => _busy; private set => SetProperty(ref _busy, value); }

    private string _busyText = "";
    public string BusyText { get => _busyText; private set => SetProperty(ref _busyText, value); }

    private string _lastTicket = "";
    public string LastTicket { get => _lastTicket; private set => SetProperty(ref _lastTicket, value); }

    private void EnsureFreshCatalog(bool force = false)
    {
        var stamp = _api.CatalogUpdatedUtc();
        // A cheap stamp comparison on each search. The catalogue is only re-read when the stamp
        // moved or force is set.
        if (!force && stamp == _catalogStamp) return;

        _catalogStamp = stamp;
        _catalog = _api.LoadCatalog();

        // Cart lines hold the product object they were scanned with, so a price or
        // "covered by AMO" change that landed on this device after the scan would be
        // missed at checkout. Take the fresh object for every product still in the cart.
        var byId = _catalog.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var line in Cart)
        {
            if (byId.TryGetValue(line.Medication.Id, out var fresh)) line.Rebind(fresh);
        }

        RefreshTotals();
        UpdateCatalogNote();
    }

    private void ApplySearch()
    {
        EnsureFreshCatalog();

        var term = (Search ?? "").Trim();
        // Only active products are listed. The name and INN match anywhere, case-insensitively, in
        // the current culture.
        var query = _catalog.AsEnumerable().Where(m => m.IsActive);
        if (term.Length > 0)
        {
            // A scanned barcode matches on the start of the EAN.
            query = query.Where(m => Contains(m.CommercialName, term)
                || Contains(m.Inn, term)
                || (m.EanCode is not null && m.EanCode.StartsWith(term, StringComparison.OrdinalIgnoreCase)));
        }

        // In-stock first, then A→Z.
        // The cap keeps the screen light; typing more letters narrows it.
        var results = query
            .OrderByDescending(m => m.OnHandQuantity > 0)
            .ThenBy(m => m.CommercialName, StringComparer.CurrentCultureIgnoreCase)
            .Take(MaxResults)
            .ToList();
        // Results is a get-only bound collection, so it is refilled in place rather than replaced.
        Results.Clear();
        foreach (var item in results) Results.Add(item);
    }

    private void AddFirstOrScanned()
    {
        var term = (Search ?? "").Trim();

        // A barcode scanner types the EAN and presses Enter: add the exact EAN match.
        var exactEan = term.Length >= 4
            ? _catalog.FirstOrDefault(m => m.IsActive && string.Equals(m.EanCode, term, StringComparison.OrdinalIgnoreCase))
            : null;
        var match = exactEan ?? Results.FirstOrDefault();
        if (match is null)
        {
            _toast.Error(term.Length > 0
                ? "Aucun produit trouvé pour «\u00A0" + term + "\u00A0»."
                : "Aucun produit à ajouter.");
            return;
        }

        AddToCart(match);
        // Clearing the term reruns ApplySearch, ready for the next scan.
        Search = "";
    }

    private void AddToCart(MedicationItem medication)
    {
        // Adding the same product again adds one to the existing line and keeps its unit, rather
        // than making a second line.
        var existing = Cart.FirstOrDefault(l => l.Medication.Id == medication.Id);
        if (existing is not null)
        {
            existing.Quantity++;
        }
        else
        {
            Cart.Add(new CounterCartLine(medication));
        }

        // A product at zero or negative stock is still added. The notice only warns that the sale
        // will be flagged.
        if (medication.OnHandQuantity <= 0)
            _toast.Info(medication.CommercialName + " est à zéro en stock\u00A0: la vente sera signalée pour vérification.");
        RefreshTotals();
    }

    private void DecreaseOrRemove(CounterCartLine line)
    {
        // At quantity 1 the line is removed. That fires CollectionChanged and triggers a new
        // interaction check.
        if (line.Quantity <= 1) Cart.Remove(line);
        else
        {
            line.Quantity--;
        }
        RefreshTotals();
    }

    private void Checkout()
    {
        // Re-checked here because the command can be invoked without the button's state being
        // current.
        if (!CanCheckout)
        {
            _toast.Error(CheckoutHint.Length > 0 ? CheckoutHint : "La vente est incomplète.");
            return;
        }

        try
        {
            // Snapshot of the cart taken before ResetSale clears it. The receipt uses the same
            // list.
            var lines = Cart.Select(l => new CounterSaleLine(l.Medication.Id, l.Name, l.Quantity,
                l.UnitPrice, l.UnitsPerQuantity)).ToList();

            var patient = SelectedPatient;
            // The AMO part is sent only when AMO is on and a patient is selected.
            var amo = ApplyAmo && patient is not null
                ? new CounterAmo(patient.Id, patient.DisplayName, patient.InsuredNumber?.Trim(), AmoCovered)
                : null;

            // Every decided interaction rides the sale, so what the pharmacist knew at the
            // moment of cashing in stays with it.
            var trace = string.Join(" | ", Interactions
                .Select(i => i.TraceNote)
                .Where(t => t is not null));

            var result = _counter.RecordSale(
                lines,
                SelectedPayment.Method,
                IsCash ? AmountReceived : AmountDue,
                amo,
                patient?.Id,
                trace.Length == 0 ? null : trace);

            var receipt = new ReceiptData(result.TicketNumber, DateTime.Now, _session.DisplayName,
                lines, result.Total, SelectedPayment.Label, result.Received, result.ChangeDue,
                result.Offline, result.AmoCovered, amo?.PatientName, amo?.InsuredNumber);
            _lastReceipt = receipt;
            ReprintLastCommand.RaiseCanExecuteChanged();
            // A printing failure only shows an error. The sale is already recorded and the flow
            // carries on.
            var printError = _printer.Print(receipt);
            if (printError is not null) _toast.Error(printError);
            if (SelectedPayment.Method == CounterPaymentMethod.Credit && patient is not null)
            {
                // Reflect the new account line on screen.
                patient.CreditBalance += result.PatientAmount;
            }

            // The cached on-hands drop by what just left, so the next search does not show
            // a sold-out product as available.
            foreach (var line in Cart)
                line.Medication.OnHandQuantity -= line.Quantity * line.UnitsPerQuantity;

            LastTicket = result.Offline
                ? "Ticket " + result.TicketNumber + " enregistré hors ligne, envoi au retour du réseau."
                : "Ticket " + result.TicketNumber + " enregistré.";

            var amoNote = result.AmoCovered > 0
                ? " Part AMO\u00A0: " + Money.WithUnit(result.AmoCovered) + ", dossier créé à l'envoi."
                : "";
            _toast.Success((result.ChangeDue > 0
                ? "Vente encaissée. Monnaie à rendre\u00A0: " + Money.WithUnit(result.ChangeDue) + "."
                : "Vente encaissée.") + amoNote);

            // Reached only after a successful recording. On an exception the cart and inputs are
            // kept, so the sale can be retried.
            ResetSale();
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException message is shown to the user as is. Any other exception shows a
            // generic message.
            _toast.Error(ex.Message);
        }
        catch (Exception)
        {
            _toast.Error("La vente n'a pas pu être enregistrée sur ce poste. Rien n'a été encaissé, réessayez.");
        }
    }

    private void ReprintLast()
    {
        // Prints the stored receipt again, with the same ticket number and contents.
        if (_lastReceipt is null) return;
        var err = _printer.Print(_lastReceipt);
        if (err is null) _toast.Success("Ticket " + _lastReceipt.TicketNumber + " réimprimé.");
        else _toast.Error(err);
    }

    private void ResetSale()
    {
        // Clearing the cart fires the collection handlers. With fewer than two products, the
        // interaction check clears the alerts and the stored signature.
        Cart.Clear();
        AmountReceivedText = "";
        SelectedPayment = PaymentOptions[0];
        // Resets AMO and the checklist as well as the patient. ApplySearch then lists the lowered
        // on-hand quantities.
        SelectPatient(null);
        PatientSearch = "";
        ApplySearch();
        RefreshTotals();
    }

    private void RefreshTotals()
    {
        // Raises every computed property and command state tied to totals, payment, AMO, credit
        // and interactions. IsCash, IsCredit, HasInteractions and PatientNote are raised
        // elsewhere.
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(ItemCount));
        OnPropertyChanged(nameof(AmoCovered));
        OnPropertyChanged(nameof(AmoCoveredText));
        OnPropertyChanged(nameof(AmoOffListCount));
        OnPropertyChanged(nameof(AmoOffListText));
        OnPropertyChanged(nameof(AmountDue));
        OnPropertyChanged(nameof(AmountDueText));
        OnPropertyChanged(nameof(AmoChecks));
        OnPropertyChanged(nameof(CreditOverLimit));
        OnPropertyChanged(nameof(CreditInfoText));
        OnPropertyChanged(nameof(AmountReceived));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(ChangeDueText));
        OnPropertyChanged(nameof(PendingInteractionCount));
        OnPropertyChanged(nameof(InteractionPendingText));
        OnPropertyChanged(nameof(CheckoutHint));
        OnPropertyChanged(nameof(CanCheckout));
        CheckoutCommand.RaiseCanExecuteChanged();
        ClearCartCommand.RaiseCanExecuteChanged();
    }

    private void ApplyPatientSearch()
    {
        // Two or three characters of a name is the common case: re-read the local file once
        // per typing session rather than on every keystroke, then filter in memory.
        const int MaxPatientResults = 8;
        var term = (PatientSearch ?? "").Trim();
        PatientResults.Clear();
        if (term.Length >= 2)
        {
            // A reload happens each time the term is exactly two characters. For example, typing
            // "Di" re-reads the file, "Dia" only filters, and deleting back to "Di" re-reads
            // again.
            if (term.Length == 2 || _patients.Count == 0) _patients = _api.LoadPatients();
            // Phone matching compares digits only, and only when the term holds at least 4 digits.
            // For example, "76 12" becomes "7612" and matches a phone containing those digits in a
            // row.
            var digits = new string(term.Where(char.IsDigit).ToArray());
            var matches = _patients.Where(p => Contains(p.DisplayName, term)
                    || Contains(p.LastName + " " + p.FirstName, term)
                    || Contains(p.InsuredNumber, term)
                    || (digits.Length >= 4 && p.PhoneNumber is not null
                        && new string(p.PhoneNumber.Where(char.IsDigit).ToArray()).Contains(digits, StringComparison.Ordinal)))
                .OrderBy(p => p.LastName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(p => p.FirstName, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaxPatientResults);
            foreach (var patient in matches) PatientResults.Add(patient);
        }
        OnPropertyChanged(nameof(PatientNote));
    }

    private void SelectPatient(PatientItem? patient)
    {
        // A long-running counter may not have sold this session: check for a fresher catalogue
        // before leaning on the AMO flags and prices for the third-party-payment maths.
        EnsureFreshCatalog();
        SelectedPatient = patient;
        // Third-party payment is the default for an AMO patient: the insurer pays its share.
        _applyAmo = false;
        _amoPrescriptionChecked = false;
        _amoSignatureChecked = false;
        if (patient is not null)
        {
            // Written to the field so ApplyPatientSearch does not run. The patient list is closed
            // by clearing its results.
            _patientSearch = "";

            OnPropertyChanged(nameof(PatientSearch));
            PatientResults.Clear();
            // AMO is switched on by default for a patient with an insurer. Clearing the patient
            // leaves it off.
            _applyAmo = patient.HasInsurer;
        }
        OnPropertyChanged(nameof(ApplyAmo));
        OnPropertyChanged(nameof(AmoPrescriptionChecked));
        OnPropertyChanged(nameof(AmoSignatureChecked));
        OnPropertyChanged(nameof(PatientNote));
        RefreshTotals();
    }

    /// <summary>
    /// Reruns every time the cart changes. Answers from an older cart are thrown away.
    /// </summary>
    private async void CheckInteractions()
    {
        // Interaction checks depend only on the distinct products present, sorted so the signature
        // does not depend on cart order.
        var ids = Cart.Select(l => l.Medication.Id).Distinct().OrderBy(id => id).ToList();
        var signature = string.Join(",", ids);
        // Each call takes a new number, including calls that return early. This makes any older
        // check still in flight discard its answer at the next comparison.
        var request = ++_interactionRequest;

        if (ids.Count < 2)
        {
            _interactionSignature = signature;
            ApplyInteractions(Array.Empty<DetectedInteraction>());
            InteractionNote = "";
            CheckingInteractions = false;
            return;
        }

        // For example, with A,B checked, adding C starts request 2. Removing C starts request 3,
        // which matches the stored signature and ends here, keeping the existing alerts and
        // decisions. Request 2 then sees it is stale and stops.
        if (signature == _interactionSignature) { InteractionNote = ""; CheckingInteractions = false; return; }

        if (!_sync.IsOnline)
        {
            // Without an answer to show, the chemist must not believe there are none.
            _interactionSignature = "";
            InteractionNote = "Hors ligne\u00A0: interactions non vérifiées. Vérifiez vous-même les associations.";
            CheckingInteractions = false;
            return;
        }

        InteractionNote = "Vérification des interactions…";
        CheckingInteractions = true;
        try
        {
            // Hold off while the chemist is still adding products: the list is rechecked
            // on every change, and not round-tripping to the server each time is the point.
            await Task.Delay(300);
            // Only the last call within the 300 ms window goes on to ask the server.
            if (request != _interactionRequest) return;

            // The token cancels the call after InteractionTimeout. Any resulting exception lands
            // in the catch below.
            using var cts = new CancellationTokenSource(InteractionTimeout);
            var found = await _api.CheckInteractionsAsync(ids, cts.Token);
            if (request != _interactionRequest) return;

            // A null result means no answer was received. The signature is cleared so a later cart
            // change asks again.
            if (found is null)
            {
                _interactionSignature = "";
                InteractionNote = "Interactions non vérifiées (serveur indisponible). Vérifiez vous-même les associations.";
                return;
            }

            _interactionSignature = signature;
            ApplyInteractions(found);
            InteractionNote = "";
        }
        catch (Exception)
        {
            // A failure from a superseded request is ignored, so it cannot overwrite the note of
            // the current one.
            if (request == _interactionRequest)
            {
                _interactionSignature = "";
                InteractionNote = "Interactions non vérifiées. Vérifiez vous-même les associations.";
            }
        }
        finally
        {
            // Only the latest request turns the flag off, so a stale one cannot unblock checkout
            // while a newer check is still running.
            if (request == _interactionRequest) CheckingInteractions = false;
        }
    }

    /// <summary>
    /// Alerts are carried over by key across a cart change, so a re-check that keeps an
    /// alert does not reset the decision already taken on it.
    /// </summary>
    private void ApplyInteractions(IReadOnlyList<DetectedInteraction> found)
    {
        // Previous rows are indexed by key, with the first kept when keys repeat, so decisions
        // already taken can be copied onto the new rows.
        var previous = Interactions.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First());

        Interactions.Clear();
        // Sorted by descending severity. When the server returns one key more than once, only the
        // most severe copy is kept.
        foreach (var detected in found.OrderByDescending(d => d.Severity))
        {
            // Each row gets RefreshTotals as its callback, which is how its decision reaches the
            // checkout state.
            var row = new InteractionRow(detected, RefreshTotals);
            if (Interactions.Any(i => i.Key == row.Key)) continue;
            if (previous.TryGetValue(row.Key, out var prior)) row.CopyDecisionFrom(prior);
            Interactions.Add(row);
        }

        OnPropertyChanged(nameof(HasInteractions));
        RefreshTotals();
    }

    private void UpdateCatalogNote()
    {
        // The stamp is read again here and shown in local time. Without a stamp, only the count is
        // shown.
        var stamp = _api.CatalogUpdatedUtc();
        CatalogNote = _catalog.Count switch
        {
            0 => "Catalogue vide sur ce poste\u00A0: connectez-vous au réseau puis cliquez sur «\u00A0Mettre à jour\u00A0».",
            _ => stamp is { } s
                ? $"{_catalog.Count} références, catalogue du {s.ToLocalTime():dd/MM à HH:mm}."
                : $"{_catalog.Count} références.",
        };
    }

    private static bool Contains(string? text, string term)
        => text is not null && text.Contains(term, StringComparison.CurrentCultureIgnoreCase);

    private static decimal ParseAmount(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        // Keeps only digits, commas and dots, and turns commas into dots. For example, "12 500 F"
        // becomes 12500 and "1,5" becomes 1.5, while "1.234,5" becomes "1.234.5", fails to parse,
        // and reads as 0.
        var digits = new string(text.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()).Replace(',', '.');
        return decimal.TryParse(digits, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0;
    }
}

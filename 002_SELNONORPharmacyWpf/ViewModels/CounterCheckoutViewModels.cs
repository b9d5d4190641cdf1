using System.Windows;
using System.Windows.Input;
using SELNONOR.Desktop.Core.Mvvm;
using SELNONOR.Pharmacy.Wpf.Models;
using SELNONOR.Pharmacy.Wpf.Services;

namespace SELNONOR.Pharmacy.Wpf.ViewModels;

/// <summary>
/// Un contrôle AMO adossé au dossier : son libellé, s'il est satisfait, et ce qu'il faut faire sinon.
/// </summary>
public sealed record AmoCheck(string Label, bool Ok, string Fix)
{
    public string Mark => Ok ? "OK" : "À faire";
}

/// <summary>Un moyen de paiement proposé au comptoir, avec son libellé.</summary>
public sealed record PaymentOption(CounterPaymentMethod Method, string Label);

/// <summary>
/// Une ligne de la fenêtre d'interactions, en trois catégories distinctes :
/// le BLOQUANT (contre-indication, à motiver pour passer outre), l'ALERTE (association déconseillée, à prendre en
/// compte) et l'INFORMATION (tout le reste, qui ne bloque jamais la vente).
/// </summary>
public sealed class InteractionRow : ObservableObject
{
    /// <summary>
    /// Called only after Acknowledged or Reason actually changes, so the owner can re-check whether
    /// the sale may go on.
    /// </summary>
    private readonly Action _changed;
    private bool _acknowledged;
    private string? _reason;

    public InteractionRow(DetectedInteraction source, Action changed)
    {
        Source = source;
        _changed = changed;
    }

    public DetectedInteraction Source { get; }

    /// <summary>
    /// Made of pair and severity. The same two codes in reverse order give a different key.
    /// </summary>
    public string Key => $"{Source.AtcA}|{Source.AtcB}|{Source.Severity}";

    /// <summary>Bloquant : contre-indication.</summary>
    public bool IsBlock => Source.Severity == DrugInteractionSeverity.Contraindication;

    /// <summary>Alerte : association déconseillée, à prendre en compte.</summary>
    public bool IsAlert => Source.Severity == DrugInteractionSeverity.Disadvised;

    /// <summary>Information : tout ce qui n'est ni bloquant ni déconseillé.</summary>
    public bool IsInfo => !IsBlock && !IsAlert;

    /// <summary>Le libellé de la gravité, en clair, pour le titre de bloc.</summary>
    public string SeverityLabel => Source.Severity switch
    {
        DrugInteractionSeverity.Contraindication => "Contre-indication",
        DrugInteractionSeverity.Disadvised => "Association déconseillée",
        DrugInteractionSeverity.PrecautionForUse => "Précaution d'emploi",
        _ => "À prendre en compte",
    };

    /// <summary>Nom de la première molécule, en clair : son libellé s'il est connu, sinon son code ATC.</summary>
    public string NameA => string.IsNullOrWhiteSpace(Source.LabelA) ? Source.AtcA : Source.LabelA.Trim();

    /// <summary>Nom de la seconde molécule, même règle.</summary>
    public string NameB => string.IsNullOrWhiteSpace(Source.LabelB) ? Source.AtcB : Source.LabelB.Trim();

    /// <summary>Les deux molécules en clair, pour le titre de chaque ligne.</summary>
    public string PairText => NameA + " × " + NameB;

    /// <summary>
    /// A null description becomes an empty string, so the view never binds to null.
    /// </summary>
    public string Description => Source.Description?.Trim() ?? "";

    /// <summary>La conduite à tenir, préfixée pour n'avoir jamais à reconstituer la phrase côté vue.</summary>
    public string AdviceText => !string.IsNullOrWhiteSpace(Source.Advice)
        ? "Conduite\u00A0: " + Source.Advice.Trim()
        : "";

    /// <summary>Raisons prédéfinies de passer outre une contre-indication.</summary>
    public IReadOnlyList<string> Reasons => ContraindicationReasons;

    /// <summary>
    /// Static and shared by every row. Reasons only exposes this list.
    /// </summary>
    public static IReadOnlyList<string> ContraindicationReasons { get; } =
    [
        "Prescription vérifiée avec le prescripteur",
        "Traitement en cours suivi par le médecin",
        "Patient informé, avis médical obtenu",
    ];

    /// <summary>L'alerte a-t-elle été prise en compte ? Une contre-indication est résolue par un motif, pas par une case.</summary>
    public bool Acknowledged
    {
        get => _acknowledged;
        private set
        {
            if (!SetProperty(ref _acknowledged, value))
                return;
            // NeedsAck and IsResolved both read Acknowledged, so they must be raised with it.
            OnPropertyChanged(nameof(NeedsAck));
            OnPropertyChanged(nameof(IsResolved));
            _changed();
        }
    }

    /// <summary>
    /// Only an alert waits for an acknowledgement. Blocks need a reason, and information needs
    /// nothing.
    /// </summary>
    public bool NeedsAck => IsAlert && !Acknowledged;

    public string? Reason
    {
        get => _reason;
        set
        {
            if (!SetProperty(ref _reason, value))
                return;
            OnPropertyChanged(nameof(IsResolved));
            OnPropertyChanged(nameof(ReasonMissing));
            _changed();
        }
    }

    /// <summary>
    /// A blank or whitespace-only reason counts as missing.
    /// </summary>
    public bool ReasonMissing => IsBlock && string.IsNullOrWhiteSpace(Reason);

    /// <summary>La ligne ne bloque plus la vente : information, alerte prise en compte, ou motif saisi pour passer outre.</summary>
    public bool IsResolved => IsInfo
        || (IsAlert && Acknowledged)
        || (IsBlock && !string.IsNullOrWhiteSpace(Reason));

    public void Acknowledge()
    {
        // Ignored for blocks and information. Once set, acknowledgement cannot be undone from
        // outside because the setter is private.
        if (IsAlert)
            Acknowledged = true;
    }

    /// <summary>On repart d'une alerte identique (même paire, même gravité) : la décision prise plus tôt vaut toujours.</summary>
    public void CopyDecisionFrom(InteractionRow previous)
    {
        // Writes the fields directly, so no change is raised and _changed is not called. The
        // caller has to refresh afterwards. An acknowledgement carries over only to an alert, and
        // a reason only to a block.
        _acknowledged = IsAlert && previous._acknowledged;
        _reason = IsBlock ? previous._reason : null;
    }

    /// <summary>
    /// La phrase de traçabilité quand on passe outre une contre-indication, pour qu'elle reste relisible dans
    /// l'historique des ventes.
    /// </summary>
    public string? TraceNote => IsBlock && !string.IsNullOrWhiteSpace(Reason)
        ? $"Contre-indication {NameA} x {NameB}\u00A0: {Reason}"
        : null;
}

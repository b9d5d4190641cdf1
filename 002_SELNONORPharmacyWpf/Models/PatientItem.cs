using System.Text.Json.Serialization;

namespace SELNONOR.Pharmacy.Wpf.Models;

public sealed partial class PatientItem
{
    /// <summary>Affiliated to an AMO insurer: the third-party payment is possible.</summary>
    [JsonIgnore]
    public bool HasInsurer => InsurerId is { } id && id != Guid.Empty;
}

// Stand-in for the Pharméo server: the in-memory officine of one server instance (tokens, stock, sales, returns).
using System.Globalization;
using System.Security.Cryptography;

namespace PharmeoServer;

public sealed class PharmacyStore
{
    private static readonly string[] PaymentMethods = ["Cash", "OrangeMoney", "Wave", "Card", "Credit"];

    private static readonly string[] BucketCodes = ["Expired", "Days30", "Days60", "Days90", "Beyond"];

    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, (StaffUser User, DateTimeOffset Expires)> _access = [];
    private readonly Dictionary<string, StaffUser> _refresh = [];
    private readonly Dictionary<string, object> _replies = [];
    private readonly List<Sale> _sales = [];
    private int _saleSeq;
    private int _returnSeq;

    public PharmacyStore(SeedData data, TimeProvider clock)
    {
        Data = data;
        _clock = clock;
    }

    /// <summary>The live data of this instance (stock in lots, patients' credit…).</summary>
    public SeedData Data { get; }

    private DateTimeOffset Now => _clock.GetUtcNow();

    // ---- Sign-in ----

    public LoginAnswer Login(LoginBody body)
    {
        lock (_gate)
        {
            var user = Data.Users.FirstOrDefault(u => string.Equals(u.UserName, body.UserName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != body.Password
                || !string.Equals(Data.TenantCode, body.TenantCode?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(StatusCodes.Status401Unauthorized, "Identifiant, mot de passe ou code officine incorrect.");
            }
            return Issue(user);
        }
    }

    public LoginAnswer Refresh(string? refreshToken)
    {
        lock (_gate)
        {
            if (refreshToken is null || !_refresh.Remove(refreshToken, out var user))
            {
                throw new ApiException(StatusCodes.Status401Unauthorized, "Session expirée\u00A0: reconnectez-vous avec votre mot de passe.");
            }
            return Issue(user);
        }
    }

    public StaffUser? UserFor(string authorization)
    {
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        lock (_gate)
        {
            return _access.TryGetValue(authorization[7..].Trim(), out var t) && t.Expires > Now ? t.User : null;
        }
    }

    private LoginAnswer Issue(StaffUser user)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (user, Now.AddMinutes(Data.AccessTokenMinutes));
        _refresh[refresh] = user;
        return new LoginAnswer(access, refresh, user.Id.ToString("D"), user.DisplayName, Data.TenantCode, user.Permissions);
    }

    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ---- Reference data ----

    public OfficineInfo Officine() => Data.Officine with { };

    public Paged<MedicationItem> Medications(string? search, int page, int pageSize)
    {
        lock (_gate)
        {
            var term = search?.Trim() ?? "";
            return Page(Data.Medications
                .Where(m => term.Length == 0 || Has(m.CommercialName, term) || Has(m.Inn, term) || Has(m.EanCode, term))
                .OrderBy(m => m.CommercialName, StringComparer.OrdinalIgnoreCase)
                .Select(ToItem)
                .ToList(), page, pageSize);
        }
    }

    public Paged<Patient> Customers(int page, int pageSize)
    {
        lock (_gate)
        {
            return Page(Data.Patients
                .OrderBy(p => p.LastName, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.FirstName, StringComparer.OrdinalIgnoreCase)
                .Select(p => p with { })
                .ToList(), page, pageSize);
        }
    }

    public List<DetectedInteraction> Interactions(IEnumerable<Guid> ids)
    {
        lock (_gate)
        {
            var meds = ids.Distinct().Select(id => Data.Medications.FirstOrDefault(m => m.Id == id)).OfType<Medication>().ToList();
            var found = new List<DetectedInteraction>();
            for (var i = 0; i < meds.Count; i++)
            {
                for (var j = i + 1; j < meds.Count; j++)
                {
                    // The most severe row of the table for the pair, its sides in the table's order.
                    foreach (var rule in Data.Interactions.OrderByDescending(r => r.Severity))
                    {
                        var (a, b) = Fits(rule.AtcA, meds[i]) && Fits(rule.AtcB, meds[j]) ? (meds[i], meds[j])
                            : Fits(rule.AtcA, meds[j]) && Fits(rule.AtcB, meds[i]) ? (meds[j], meds[i])
                            : ((Medication?)null, (Medication?)null);
                        if (a is not null && b is not null)
                        {
                            found.Add(new DetectedInteraction(a.CommercialName, b.CommercialName, a.AtcCode, b.AtcCode, rule.Severity, rule.Description, rule.Advice));
                            break;
                        }
                    }
                }
            }
            return found;
        }
    }

    // ---- Indicators ----

    public DashboardMetrics Dashboard(int periodDays)
    {
        lock (_gate)
        {
            var days = Math.Clamp(periodDays, 1, 366);
            var since = Now.AddDays(-days);
            var sold = _sales.Where(s => s.SoldAt >= since)
                .SelectMany(s => s.Lines.Select(l => (Sale: s, Line: l, Net: l.Quantity - l.Returned)))
                .Where(x => x.Net > 0)
                .ToList();
            var count = sold.Select(x => x.Sale).Distinct().Count();
            var revenue = Whole(sold.Sum(x => x.Net * x.Line.UnitPrice));
            var exclVat = Whole(sold.Sum(x => x.Net * x.Line.UnitPrice / (1m + x.Line.VatRate)));
            var margin = exclVat - Whole(sold.Sum(x => x.Line.Cost));
            var top = sold.GroupBy(x => x.Line.Medication)
                .Select(g => new TopProduct(g.Key.CommercialName, g.Sum(x => x.Net), Whole(g.Sum(x => x.Net * x.Line.UnitPrice))))
                .OrderByDescending(t => t.Revenue).ThenBy(t => t.CommercialName)
                .Take(5)
                .ToArray();
            return new DashboardMetrics(days, count, revenue, exclVat,
                count == 0 ? 0m : Whole(revenue / count),
                count == 0 ? 0m : Math.Round((decimal)sold.Sum(x => x.Net) / count, 2),
                margin,
                exclVat == 0m ? 0m : Math.Round(margin / exclVat, 4),
                top);
        }
    }

    public ExpiryInsights Expiry()
    {
        lock (_gate)
        {
            var now = Now.UtcDateTime;
            var today = DateOnly.FromDateTime(now);
            var rows = Data.Medications
                .SelectMany(m => m.Lots.Where(l => l.Quantity > 0).Select(l =>
                {
                    var days = l.ExpiresOn.DayNumber - today.DayNumber;
                    return new ExpiringBatch(l.Id, m.Id, m.CommercialName, m.Dosage, m.Inn, l.LotNumber,
                        l.ExpiresOn.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc), days, l.Quantity, l.UnitCost,
                        Whole(l.Quantity * l.UnitCost), BucketOf(days));
                }))
                .OrderBy(r => r.DaysToExpiry)
                .ToArray();
            var buckets = BucketCodes.Select(code =>
            {
                var inside = rows.Where(r => r.BucketCode == code).ToList();
                return new ExpiryBucket(code, inside.Count, inside.Sum(r => r.OnHandQuantity), inside.Sum(r => r.ImmobilizedValue));
            }).ToArray();
            return new ExpiryInsights(now, buckets, rows);
        }
    }

    // ---- Sales ----

    /// <summary>Records a counter sale; the same idempotency key gives back the first answer and records nothing.</summary>
    public CreatedSale Sell(string key, SaleBody body)
    {
        lock (_gate)
        {
            if (_replies.TryGetValue("sale|" + key, out var first))
            {
                return (CreatedSale)first;
            }

            var wanted = body.Lines ?? [];
            Require(wanted.Length > 0 && wanted.All(l => l.Quantity > 0), "La vente ne contient aucun produit valide.");
            var lines = new List<SaleLine>();
            foreach (var group in wanted.GroupBy(l => l.MedicationId))
            {
                var med = Data.Medications.FirstOrDefault(m => m.Id == group.Key)
                    ?? throw Bad($"Produit introuvable dans le catalogue ({group.Key:D}).");
                Require(med.IsActive, $"Produit inactif\u00A0: {med.Label} n'est plus vendu.");
                var quantity = group.Sum(l => l.Quantity);
                Require(quantity <= med.OnHand, $"Stock insuffisant pour {med.Label}\u00A0: {med.OnHand} unité(s) disponible(s), {quantity} demandée(s).");
                lines.Add(new SaleLine(med, quantity, group.Sum(l => l.Quantity * (l.UnitPrice > 0m ? l.UnitPrice : med.PriceTtc))));
            }

            var customer = body.CustomerId is { } customerId ? FindPatient(customerId) : null;
            var payments = (body.Payments ?? []).Select(p => (Method: MethodName(p.Method), p.Amount)).ToList();
            Require(payments.All(p => p.Amount >= 0m), "Montant de paiement négatif.");
            var total = Whole(lines.Sum(l => l.Amount));
            var paid = payments.Sum(p => p.Amount);
            var credit = payments.Where(p => p.Method == "Credit").Sum(p => p.Amount);
            Require(paid <= total, $"Les paiements ({Money(paid)}) dépassent le total de la vente ({Money(total)}).");
            Require(body.AmoPrescription || paid == total, $"Paiement incomplet\u00A0: {Money(paid)} reçus pour un total de {Money(total)}.");
            Require(!body.AmoPrescription || customer?.InsurerId is not null, "Ordonnance AMO\u00A0: le patient n'est rattaché à aucune assurance.");
            Require(!body.AmoPrescription || paid > 0m, "La part patient est nulle\u00A0: encaissement impossible au comptoir.");
            Require(credit == 0m || customer is not null, "Une vente à crédit demande un patient identifié.");
            if (credit > 0m && customer!.CreditLimit is { } limit && customer.CreditBalance + credit > limit)
            {
                throw Bad($"Plafond de crédit dépassé pour {customer.FirstName} {customer.LastName}\u00A0: doit déjà {Money(customer.CreditBalance)}, plafond {Money(limit)}.");
            }

            foreach (var line in lines)
            {
                line.Take();
            }
            if (customer is not null)
            {
                customer.CreditBalance += credit;
            }
            var now = Now;
            var sale = new Sale(Guid.NewGuid(), $"VTE-{now.Year}-{++_saleSeq:D5}", now, customer?.Id, total, paid, credit, lines);
            _sales.Add(sale);
            var created = new CreatedSale(sale.Id, sale.Number, total);
            _replies["sale|" + key] = created;
            return created;
        }
    }

    public ReturnPreview Preview(Guid saleId)
    {
        lock (_gate)
        {
            return Review(FindSale(saleId));
        }
    }

    /// <summary>Records a return; the same idempotency key (for this sale) gives back the first answer.</summary>
    public ReturnSaleResult Return(Guid saleId, string key, ReturnBody body)
    {
        lock (_gate)
        {
            var replyKey = $"return|{saleId:N}|{key}";
            if (_replies.TryGetValue(replyKey, out var first))
            {
                return (ReturnSaleResult)first;
            }

            var sale = FindSale(saleId);
            var preview = Review(sale);
            Require(preview.CanReturn, preview.BlockReason ?? "");
            var reason = body.Reason?.Trim() ?? "";
            Require(reason.Length > 0, "Indiquez le motif du retour.");
            Require(reason.Length <= 512, "Motif du retour trop long (512 caractères au plus).");
            var method = MethodName(body.Method);
            var wanted = (body.Lines ?? []).Where(l => l.Quantity != 0).ToList();
            Require(wanted.Count > 0 && wanted.All(l => l.Quantity > 0), "Indiquez au moins une quantité à reprendre.");

            var taken = new List<(SaleLine Line, int Quantity)>();
            foreach (var group in wanted.GroupBy(l => l.MedicationId))
            {
                var line = sale.Lines.FirstOrDefault(l => l.Medication.Id == group.Key)
                    ?? throw Bad($"Ce produit ne figure pas sur la vente {sale.Number} ({group.Key:D}).");
                var quantity = group.Sum(l => l.Quantity);
                Require(!line.Medication.NotReturnable, $"{line.Medication.Label} ne se reprend pas (produit exclu des retours).");
                Require(quantity <= line.Quantity - line.Returned, $"Quantité trop élevée pour {line.Medication.Label}\u00A0: {line.Quantity - line.Returned} unité(s) au plus peuvent être reprises.");
                taken.Add((line, quantity));
            }

            var completes = sale.Lines.All(l => l.Returned + taken.Where(t => t.Line == l).Sum(t => t.Quantity) >= l.Quantity);
            var remaining = Math.Max(0m, preview.PatientAmount - preview.RefundedAmount);
            var amount = completes ? remaining : Math.Min(Whole(taken.Sum(t => t.Quantity * UnitRefund(sale, t.Line))), remaining);
            var creditAmount = 0m;
            if (method == "Credit")
            {
                Require(preview.HasCustomer && amount <= preview.CreditRefundable, $"Remboursement sur le crédit impossible\u00A0: la dette encore due sur cette vente ({Money(preview.CreditRefundable)}) ne couvre pas {Money(amount)}. Choisissez un autre moyen.");
                creditAmount = amount;
                var patient = Data.Patients.First(p => p.Id == sale.CustomerId);
                patient.CreditBalance = Math.Max(0m, patient.CreditBalance - amount);
            }
            foreach (var (line, quantity) in taken)
            {
                line.GiveBack(quantity);
            }

            var now = Now;
            var record = new SaleReturn(Guid.NewGuid(), $"AV-{now.Year}-{++_returnSeq:D5}", reason, now, amount, creditAmount, method);
            sale.Returns.Add(record);
            var result = new ReturnSaleResult(record.Id, record.Number, sale.Id, StatusOf(sale), amount, creditAmount, method, completes,
                now.UtcDateTime, taken.Select(t => new ReturnLineDto(t.Line.Medication.Id, t.Quantity)).ToArray());
            _replies[replyKey] = result;
            return result;
        }
    }

    private ReturnPreview Review(Sale sale)
    {
        var deadline = sale.SoldAt.AddDays(Data.ReturnWindowDays);
        var status = StatusOf(sale);
        var refunded = sale.Returns.Sum(r => r.Amount);
        var creditRemaining = sale.CreditPaid - sale.Returns.Sum(r => r.CreditAmount);
        var otherRemaining = sale.PatientAmount - sale.CreditPaid - sale.Returns.Sum(r => r.Amount - r.CreditAmount);
        var customer = sale.CustomerId is { } id ? Data.Patients.FirstOrDefault(p => p.Id == id) : null;
        var lines = sale.Lines.Select(l => new ReturnPreviewLine(l.Medication.Id, l.Medication.Label, l.Quantity, l.Returned,
            l.Medication.NotReturnable ? 0 : l.Quantity - l.Returned, UnitRefund(sale, l), l.Medication.NotReturnable)).ToArray();
        var block = status == "Refunded" ? "Cette vente est déjà entièrement remboursée."
            : Now > deadline ? $"Délai de retour dépassé\u00A0: les retours étaient possibles jusqu'au {deadline.UtcDateTime.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)} ({Data.ReturnWindowDays} jours après la vente)."
            : lines.All(l => l.ReturnableQuantity == 0) ? "Aucun produit de cette vente ne peut être repris."
            : null;
        return new ReturnPreview(sale.Id, sale.Number, status, sale.SoldAt.UtcDateTime, deadline.UtcDateTime, block is null, block,
            sale.Total, sale.PatientAmount, sale.Total - sale.PatientAmount, refunded, creditRemaining, otherRemaining, lines,
            sale.Returns.Select(r => new ReturnPreviewItem(r.Id, r.Number, r.Reason, r.CreatedAt.UtcDateTime, r.Amount, r.CreditAmount, r.Method)).ToArray(),
            customer is not null, customer?.CreditBalance ?? 0m,
            customer is null ? 0m : Math.Max(0m, Math.Min(creditRemaining, customer.CreditBalance)));
    }

    /// <summary>The patient's share of one unit: the unit price times what the patient paid of the total.</summary>
    private static decimal UnitRefund(Sale sale, SaleLine line) =>
        sale.Total == 0m ? 0m : Math.Round(line.UnitPrice * sale.PatientAmount / sale.Total, 2, MidpointRounding.AwayFromZero);

    private static string StatusOf(Sale sale) =>
        sale.Lines.All(l => l.Returned >= l.Quantity) ? "Refunded"
        : sale.Lines.Any(l => l.Returned > 0) ? "PartiallyRefunded"
        : "Completed";

    private Sale FindSale(Guid id) =>
        _sales.FirstOrDefault(s => s.Id == id) ?? throw new ApiException(StatusCodes.Status404NotFound, "Vente introuvable sur le serveur.");

    private Patient FindPatient(Guid id)
    {
        var patient = Data.Patients.FirstOrDefault(p => p.Id == id) ?? throw Bad($"Patient introuvable ({id:D}).");
        return patient.IsActive ? patient : throw Bad($"Patient inactif\u00A0: {patient.FirstName} {patient.LastName} est archivé.");
    }

    private static string MethodName(string? method) =>
        PaymentMethods.FirstOrDefault(m => string.Equals(m, method?.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw Bad($"Moyen de paiement inconnu\u00A0: «\u00A0{method}\u00A0».");

    // ---- Helpers ----

    private static MedicationItem ToItem(Medication m)
    {
        var next = m.InStock().FirstOrDefault();
        return new MedicationItem(m.Id, m.CommercialName, m.Inn, m.Dosage, m.EanCode, m.UnitsPerBlister, m.RequiresPrescription,
            m.SellPrice, m.VatRate, m.OnHand, m.SellUnit, m.UnitsPerPack, m.StorageLocation, m.StandardPosology, m.CoveredByAmo,
            m.NotReturnable, m.AmoReimbursementBase, m.AmoCode, m.IsActive, next?.LotNumber, next?.ExpiresOn);
    }

    private static Paged<T> Page<T>(List<T> all, int page, int pageSize)
    {
        var size = Math.Clamp(pageSize, 1, 200);
        var p = Math.Max(1, page);
        return new Paged<T>(all.Skip((p - 1) * size).Take(size).ToArray(), p, size, all.Count, Math.Max(1, (all.Count + size - 1) / size));
    }

    private static bool Has(string? text, string term) => text?.Contains(term, StringComparison.OrdinalIgnoreCase) == true;

    private static bool Fits(string atc, Medication m) => m.AtcCode.Length > 0 && m.AtcCode.StartsWith(atc, StringComparison.OrdinalIgnoreCase);

    private static string BucketOf(int days) =>
        days < 0 ? "Expired" : days <= 30 ? "Days30" : days <= 60 ? "Days60" : days <= 90 ? "Days90" : "Beyond";

    private static decimal Whole(decimal value) => Math.Round(value, 0, MidpointRounding.AwayFromZero);

    private static string Money(decimal value) =>
        value.ToString("N0", CultureInfo.InvariantCulture).Replace(",", "\u00A0") + "\u00A0F CFA";

    private static ApiException Bad(string message) => new(StatusCodes.Status400BadRequest, message);

    private static void Require(bool ok, string message)
    {
        if (!ok)
        {
            throw Bad(message);
        }
    }

    // ---- Recorded sales ----

    private sealed record Sale(Guid Id, string Number, DateTimeOffset SoldAt, Guid? CustomerId, decimal Total, decimal PatientAmount, decimal CreditPaid, List<SaleLine> Lines)
    {
        public List<SaleReturn> Returns { get; } = [];
    }

    private sealed record SaleReturn(Guid Id, string Number, string Reason, DateTimeOffset CreatedAt, decimal Amount,
        decimal CreditAmount, string Method);

    /// <summary>One product of a sale, in elementary units, with the lots its units left.</summary>
    private sealed class SaleLine(Medication medication, int quantity, decimal amount)
    {
        private readonly List<(Lot Lot, int Quantity)> _taken = [];

        public Medication Medication { get; } = medication;
        public int Quantity { get; } = quantity;
        public decimal Amount { get; } = amount;
        public decimal VatRate { get; } = medication.VatRate;
        public int Returned { get; private set; }
        public decimal UnitPrice => Amount / Quantity;

        /// <summary>What the units still sold cost, from their lots.</summary>
        public decimal Cost => _taken.Sum(t => t.Quantity * t.Lot.UnitCost);

        public void Take()
        {
            var left = Quantity;
            foreach (var lot in Medication.InStock().ToList())
            {
                var n = Math.Min(left, lot.Quantity);
                lot.Quantity -= n;
                _taken.Add((lot, n));
                left -= n;
                if (left == 0)
                {
                    break;
                }
            }
        }

        /// <summary>Puts returned units back into the lots they came from, the last taken first.</summary>
        public void GiveBack(int quantity)
        {
            Returned += quantity;
            for (var i = _taken.Count - 1; i >= 0 && quantity > 0; i--)
            {
                var n = Math.Min(quantity, _taken[i].Quantity);
                _taken[i] = (_taken[i].Lot, _taken[i].Quantity - n);
                _taken[i].Lot.Quantity += n;
                quantity -= n;
            }
        }
    }
}

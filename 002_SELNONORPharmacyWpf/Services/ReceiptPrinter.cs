using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SELNONOR.Pharmacy.Wpf.Services;

/// <summary>
/// Imprime un ticket de caisse ou un avoir.
///
/// <para><b>Mode <c>Auto</c>/<c>EscPos</c> avec une imprimante nommée</b> : le
/// ticket est envoyé <i>brut</i> (type RAW) à l'imprimante avec les ordres
/// <b>ESC/POS</b> (ESC @ reset, coupe, ouverture facultative du tiroir).
/// </para>
///
/// <para><b>Mode <c>Auto</c> sans imprimante nommée, ou <c>Windows</c></b> :
/// impression via le pilote de l'imprimante Windows par défaut.
/// </para>
///
/// Mode <c>None</c> : aucune impression.
/// </summary>
public sealed class ReceiptPrinter
{
    private readonly PrinterSettings _settings;
    private readonly Encoding _encoding;

    public ReceiptPrinter(PrinterSettings settings)
    {
        _settings = settings;
        // Code page 858 is not built into .NET Core. Without registering this provider,
        // GetEncoding(858) throws NotSupportedException.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // CP858 couvre le français (é è ê … €) : un seul octet par
        // caractère accentué.
        _encoding = Encoding.GetEncoding(858);
    }

    /// <summary>
    /// En-tête déclaré par la fiche officine
    /// (<c>OfficineInfo.ReceiptHeader()</c>). Il s'impose au-dessus de
    /// l'en-tête local quand celui-ci n'est que le modèle d'installation
    /// (Pharmacie / Adresse de l'officine / Tel. à renseigner).
    /// </summary>
    public string[]? OfficineHeader { get; set; }

    private string[] HeaderLines()
    {
        var local = _settings.Header ?? [];
        bool template = local.Length == 0 || local.All(h => h == "Pharmacie"
            || h == "Adresse de l'officine" || h.StartsWith("Tel. +223 00", StringComparison.Ordinal));
        // The officine header replaces the local one only when every local line is an install
        // template line (or there are none) and an officine header with at least one line is set.
        // Any custom local line keeps the local header.
        return template && (OfficineHeader is { Length: > 0 }) ? OfficineHeader : local;
    }

    /// <summary>
    /// A null Mode counts as Auto. Trimming and lowercasing let " EscPos " or "WINDOWS" match the
    /// cases below.
    /// </summary>
    private string Mode => (_settings.Mode ?? "Auto").Trim().ToLowerInvariant();

    /// <summary>Le réglage et le matériel permettent-ils l'écriture raw ?</summary>
    private bool UsesEscPos => Mode is "auto" or "escpos" && !string.IsNullOrWhiteSpace(_settings.Name);

    /// <summary>
    /// EscPos with no printer name is neither raw nor Windows, so it counts as not configured and
    /// Print returns null without printing.
    /// </summary>
    public bool IsConfigured
        => Mode != "none" && (UsesEscPos || Mode is "auto" or "windows");

    /// <summary>Libellé de la cible, pour l'écran de réglages.</summary>
    public string TargetLabel => IsConfigured
        ? UsesEscPos
            ? $"«\u00a0{_settings.Name}\u00a0» (ticket thermique)"
            : "imprimante Windows par défaut"
        : "aucune";

    /// <summary>
    /// Imprime — sans jamais échouer : retourne <c>null</c> si tout va, sinon
    /// un court motif. La vente est déjà marquée livrée quand on imprime ; un
    /// papier absent, une imprimante éteinte ne doivent pas casser la caisse.
    /// </summary>
    public string? Print(ReceiptData receipt)
    {
        if (!IsConfigured)
        {
            return null;
        }
        // Every failure is turned into a message here, including an unknown printer name or no
        // default Windows queue. Callers never get an exception from printing.
        try
        {
            if (UsesEscPos)
            {
                byte[] bytes = Build(receipt);
                RawPrinter.Send(_settings.Name!, $"Ticket {receipt.TicketNumber}", bytes);
            }
            else
            {
                WindowsPrint(receipt);
            }
            return null;
        }
        catch (Exception ex)
        {
            return $"Ticket non imprimé ({ex.Message}). La vente est bien enregistrée"
                + "\u00a0: vous pouvez le réimprimer depuis «\u00a0Ventes du poste\u00a0».";
        }
    }

    /// <summary>Imprime un avoir de caisse. Même besoin de robustesse : retourne un motif si la machine le refuse.</summary>
    public string? PrintCreditNote(CreditNoteData note, bool openDrawer)
    {
        if (!IsConfigured)
        {
            return null; // pas de machine configurée : rien à imprimer sans erreur.
        }
        try
        {
            string docName = "Avoir " + note.CreditNoteNumber;
            if (UsesEscPos)
            {
                // Width is clamped to 24–64 columns, so Columns = 80 lays out at 64.
                int w = Math.Clamp(_settings.Columns, 24, 64);
                // The drawer opens only when the caller asks for it and the settings allow it.
                byte[] bytes = BuildLines(ComposeCreditNote(note, w), openDrawer && _settings.OpenDrawer);
                RawPrinter.Send(_settings.Name!, docName, bytes);
            }
            else
            {
                int w = Math.Clamp(_settings.WindowsColumns, 24, 64);
                WindowsPrintLines(ComposeCreditNote(note, w), w, docName);
            }
            return null;
        }
        catch (Exception ex)
        {
            return "Avoir non imprimé (" + ex.Message + "). Le retour est bien enregistré"
                + "\u00a0: réimprimez l'avoir depuis «\u00a0Retour / annulation\u00a0».";
        }
    }

    /// <summary>Mise en page lisible de l'avoir, réutilisable pour l'impression ESC/POS et Windows.</summary>
    public IReadOnlyList<ReceiptLine> ComposeCreditNote(CreditNoteData n, int w)
    {
        var lines = new List<ReceiptLine>();
        foreach (string h in HeaderLines())
        {
            Line(h, bold: true, center: true);
        }
        Line("AVOIR", bold: true, large: true, center: true);
        Line("N° " + n.CreditNoteNumber, center: true);
        Line(n.LocalTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), center: true);
        if (!string.IsNullOrWhiteSpace(n.Seller))
        {
            Line("Retour fait par " + n.Seller, center: true);
        }
        Line(new string('-', w));
        Line("Vente du " + n.SaleLocalTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        Line("Ticket " + n.TicketNumber);
        if (!string.IsNullOrWhiteSpace(n.ServerNumber))
        {
            Line("N° de vente " + n.ServerNumber);
        }
        Line(new string('-', w));
        foreach (CounterSaleLine c in n.Lines)
        {
            Line(c.Label);
            Row("  " + c.Quantity + " x " + Amount(c.UnitPriceTtc), Amount(c.Total));
        }
        Line(new string('-', w));
        Row("TOTAL REPRIS", Amount(n.RefundAmount) + " F", bold: true, large: true);
        Line(n.CompletesSale ? "Retour complet de la vente." : "Retour partiel de la vente.");
        // Whatever is not set against the patient's debt is handed back. A refund of 10 000 with 4
        // 000 of credit gives 6 000. Neither row prints when its amount is zero or less.
        decimal cash = n.RefundAmount - n.CreditAmount;
        if (n.CreditAmount > 0)
        {
            Row("Dette du patient diminuée", Amount(n.CreditAmount) + " F CFA", bold: true);
        }
        if (cash > 0)
        {
            Row("Rendu (" + n.RefundMethodLabel + ")", Amount(cash) + " F CFA", bold: true);
        }
        // Only the reason is wrapped. Every other line is cut at w characters by Fit.
        WrapMessage("Motif\u00a0: " + n.Reason);
        Line("Produits remis en stock.");
        Line("");
        Line("Signature du patient\u00a0:");
        Line("");
        Line("");
        foreach (string f in _settings.Footer)
        {
            Line(f, center: true);
        }
        AddBarcode(lines, n.TicketNumber);
        return lines;

        void Line(string s = "", bool bold = false, bool large = false, bool center = false)
            => lines.Add(new ReceiptLine(Fit(s, w), bold, large, center));

        void Row(string left, string right, bool bold = false, bool large = false)
        {
            // Large text prints double width, so a large row gets half the columns (at least 8): w
            // = 48 gives 24.
            int rw = large ? Math.Max(w / 2, 8) : w;
            // The amount keeps its full length and the left text is cut so at least one space
            // separates them. With w = 48 and "12 500 F" (8 chars), gap = 40, and left is cut to
            // 39 characters and padded to 40.
            int gap = Math.Max(1, rw - right.Length);
            lines.Add(new ReceiptLine(Fit(Fit(left, gap - 1).PadRight(gap) + right, rw), bold, large));
        }

        // Coupe le texte aux espaces sur la largeur du ticket ; un mot trop
        // long est découpé en tronçons de pleine largeur.
        void WrapMessage(string text)
        {
            string current = "";
            foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (candidate.Length <= w)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                {
                    Line(current);
                }
                current = word;
                // A word longer than the width is split. With w = 32, a 40-character word gives
                // one 32-character line and carries 8 characters on.
                while (current.Length > w)
                {
                    Line(current[..w]);
                    current = current[w..];
                }
            }
            if (current.Length > 0)
            {
                Line(current);
            }
        }
    }

    /// <summary>
    /// Ajoute le code-barres Code128 du ticket en fin de liste. Le numéro
    /// normalisé devient une ligne barcode consommée par les deux moteurs
    /// (ESC/POS et vecteurs WPF) ; un numéro qui ne se normalise pas ne
    /// s'imprime pas en code-barres.
    /// </summary>
    private static void AddBarcode(List<ReceiptLine> lines, string ticketNumber)
    {
        string norm = Code128.Normalize(ticketNumber);
        // An empty normalized number adds no barcode line, so the ticket ends on the footer.
        if (norm.Length == 0)
        {
            return;
        }
        lines.Add(new ReceiptLine(norm, Center: true, Barcode: norm));
    }

    // ------------------------------------------------------------------
    // Ticket neutre — mise en page partagée par les deux moteurs, sans
    // ordre propre à l'imprimante.
    // ------------------------------------------------------------------

    public IReadOnlyList<ReceiptLine> Compose(ReceiptData r, int w)
    {
        var lines = new List<ReceiptLine>();
        foreach (string h in HeaderLines())
        {
            Line(h, bold: true, center: true);
        }
        Line("Ticket " + r.TicketNumber, center: true);
        Line(r.LocalTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), center: true);
        if (!string.IsNullOrWhiteSpace(r.Seller))
        {
            Line("Servi par " + r.Seller, center: true);
        }
        Line(new string('-', w));
        foreach (CounterSaleLine c in r.Lines)
        {
            Line(c.Label);
            Row("  " + c.Quantity + " x " + Amount(c.UnitPriceTtc), Amount(c.Total));
        }
        Line(new string('-', w));
        Row("TOTAL", Amount(r.Total) + " F", bold: true, large: true);
        // Part couverte par l'AMO : imprimée en clair, puis la part PATIENT
        // met en évidence la somme que le patient paie. Sans AMO : ticket
        // inchangé.
        if (r.AmoCovered > 0m)
        {
            if (!string.IsNullOrWhiteSpace(r.AmoPatient))
            {
                Line("Assuré\u00a0: " + r.AmoPatient);
            }
            if (!string.IsNullOrWhiteSpace(r.AmoInsuredNumber))
            {
                Line("N° d'assuré\u00a0: " + r.AmoInsuredNumber);
            }
            Row("Part AMO", Amount(r.AmoCovered));
            // The patient share is Total minus the AMO part: 15 000 − 9 000 = 6 000.
            Row("PART PATIENT", Amount(r.Total - r.AmoCovered) + " F CFA", bold: true);
        }
        Row(r.PaymentLabel, Amount(r.Received));
        if (r.ChangeDue > 0)
        {
            Row("Monnaie rendue", Amount(r.ChangeDue));
        }
        if (r.Offline)
        {
            Line("Vente enregistrée hors ligne.");
        }
        Line("");
        foreach (string f in _settings.Footer)
        {
            Line(f, center: true);
        }
        AddBarcode(lines, r.TicketNumber);
        return lines;

        void Line(string s = "", bool bold = false, bool large = false, bool center = false)
            => lines.Add(new ReceiptLine(Fit(s, w), bold, large, center));

        void Row(string left, string right, bool bold = false, bool large = false)
        {
            // Same rule as the credit note: a large row uses half the width, at least 8 columns.
            int rw = large ? Math.Max(w / 2, 8) : w;
            int gap = Math.Max(1, rw - right.Length);
            lines.Add(new ReceiptLine(Fit(Fit(left, gap - 1).PadRight(gap) + right, rw), bold, large));
        }
    }

    // ------------------------------------------------------------------
    // Mode RAW : composition ESC/POS autour du ticket neutre.
    // ------------------------------------------------------------------

    public byte[] Build(ReceiptData r)
    {
        int w = Math.Clamp(_settings.Columns, 24, 64);
        return BuildLines(Compose(r, w), _settings.OpenDrawer);
    }

    /// <summary>
    /// Encapsule des lignes neutres (vente ou avoir) dans les ordres ESC/POS :
    /// alignement, gras, double taille, code-barres, coupe en fin, tiroir caisse.
    /// </summary>
    private byte[] BuildLines(IReadOnlyList<ReceiptLine> content, bool openDrawer)
    {
        using var ms = new MemoryStream();
        void Raw(byte[] b) => ms.Write(b, 0, b.Length);
        void Text(string s)
        {
            byte[] b = _encoding.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }

        // ESC @ must come first so styles left by a previous job do not carry into this ticket.
        Raw([0x1B, 0x40]);             // ESC @ — reset imprimante
        // The code table chosen here must match _encoding, otherwise accented bytes print as other
        // glyphs.
        Raw([0x1B, 0x74, 19]);         // ESC t 19 — table de caractères 858
        // Columns of 32 or less are taken as the narrow head (384 dots), anything wider as 576
        // dots.
        int printerDots = _settings.Columns <= 32 ? 384 : 576; // zone imprimable en points
        foreach (ReceiptLine line in content)
        {
            if (line.Barcode is { Length: > 0 } barcode)
            {
                // Code-barres Code128, centré. Module choisi pour tenir
                // dans la zone imprimable du modèle.
                byte[] data = Code128.EscPosData(barcode);
                const int quietModules = 10; // zone calme de chaque côté
                // The module is the dot budget divided by the code plus both quiet zones, held to
                // 2–3 dots. For a 100-module code on 576 dots, 576 / 120 = 4, which is clamped to
                // 3.
                int module = Math.Clamp(printerDots / Math.Max(1, Code128.TotalModules(barcode) + 2 * quietModules), 2, 3);
                Raw([0x1B, 0x61, 1]);      // centrage
                Raw([0x1D, 0x68, 60]);     // hauteur 60 points
                Raw([0x1D, 0x77, (byte)module]);
                Raw([0x1D, 0x48, 2]);      // HRI sous le code
                Raw([0x1D, 0x66, 0]);      // police HRI
                // With m = 73 the data length is sent as one byte before the data, so no
                // terminator follows.
                Raw([0x1D, 0x6B, 0x49, (byte)data.Length]); // m=73, longueur explicite
                ms.Write(data, 0, data.Length);
                Text("\n");
                continue;
            }
            Raw([0x1B, 0x61, (byte)(line.Center ? 1 : 0)]);
            Raw([0x1B, 0x45, (byte)(line.Bold ? 1 : 0)]);
            // 0x11 sets double width and double height together, and 0x00 restores normal size.
            Raw([0x1D, 0x21, (byte)(line.Large ? 0x11 : 0x00)]);
            Text(line.Text + "\n");
        }
        // Styles are reset before the feed and cut so the blank lines are not large or bold.
        Raw([0x1D, 0x21, 0x00]);       // taille normale
        Raw([0x1B, 0x45, 0x00]);       // gras désactivé
        Raw([0x1B, 0x61, 0x00]);       // gauche
        Text("\n\n\n");                // marge avant la coupe
        Raw([0x1D, 0x56, 0x42, 0x00]); // GS V B 0 — coupe
        // The drawer pulse is the very last command of the job, after the cut.
        if (openDrawer)
        {
            Raw([0x1B, 0x70, 0x00, 25, 250]); // ESC p — impulsion tiroir
        }
        return ms.ToArray();
    }
    /// <summary>
    /// Mode Windows : le ticket passe par le pilote de l'imprimante Windows
    /// (par défaut). Largeur déterminée par <c>WindowsColumns</c>.
    /// </summary>
    private void WindowsPrint(ReceiptData r)
    {
        int w = Math.Clamp(_settings.WindowsColumns, 24, 64);
        WindowsPrintLines(Compose(r, w), w, $"Ticket {r.TicketNumber}");
    }

    /// <summary>
    /// Impression par le pilote : lignes neutres — ticket ou avoir — mises en
    /// page dans un <b>FlowDocument</b>.
    /// </summary>
    private void WindowsPrintLines(IReadOnlyList<ReceiptLine> content, int w, string docName)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // The dialog is never shown and only supplies the default queue. A missing queue throws,
        // and the caller turns that into a message.
        if (dialog.PrintQueue is null)
        {
            throw new InvalidOperationException(
                "aucune imprimante Windows par défaut");
        }
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            PagePadding = new Thickness(12),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth,
            ColumnGap = 0,
        };
        // w colonnes en police mono 11 : environ 0,56 × la taille par
        // caractère, bornées à la zone imprimable.
        double blockWidth = Math.Min(dialog.PrintableAreaWidth - 24, w * 11.0 * 0.56 + 4);
        var section = new Section { TextAlignment = TextAlignment.Left };
        foreach (ReceiptLine line in content)
        {
            // Un bloc par ligne : le document se coupe entre deux lignes quand le ticket dépasse une page.
            var panel = new StackPanel { Width = blockWidth, HorizontalAlignment = HorizontalAlignment.Left };
            section.Blocks.Add(new BlockUIContainer(panel) { Margin = new Thickness(0) });
            if (line.Barcode is { Length: > 0 } code)
            {
                // Code-barres dessiné en vecteurs, sans dépendre d'une
                // police installée.
                panel.Children.Add(BarcodeVisual(code, blockWidth));
                panel.Children.Add(new TextBlock {
                    Text = line.Text,
                    FontFamily = doc.FontFamily,
                    FontSize = 11,
                    TextAlignment = TextAlignment.Center,
                });
                continue;
            }
            panel.Children.Add(new TextBlock
            {
                Text = line.Text.Length == 0 ? " " : line.Text,
                FontFamily = doc.FontFamily,
                FontSize = line.Large ? 16 * 1.1 : 11,
                FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = line.Center ? TextAlignment.Center : TextAlignment.Left,
                TextWrapping = TextWrapping.NoWrap,
            });
        }
        doc.Blocks.Add(section);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, docName);
    }

    /// <summary>
    /// Code-barres en vecteurs : barres noires sur fond blanc, module fonction
    /// de la largeur dispo du papier (marges incluses, 10 modules de chaque côté).
    /// </summary>
    private static UIElement BarcodeVisual(string data, double maxWidth)
    {
        IReadOnlyList<int> widths = Code128.Widths(data);
        int total = Code128.TotalModules(data) + 20;
        // The module is at most 2 units and shrinks to fit: 200 units over 110 modules gives about
        // 1.82.
        double module = Math.Min(2.0, maxWidth / total);
        var canvas = new Canvas
        {
            Width = total * module,
            Height = 40,
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 2),
        };
        // Drawing starts after the 10-module left quiet zone. The 20 extra modules in total give
        // the same margin on the right.
        double x = 10 * module;
        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i] * module;
            // Widths alternate bar, space, bar…, starting with a bar. Only even indexes are drawn,
            // and odd ones just advance x.
            if (i % 2 == 0)
            {
                var bar = new Rectangle { Width = w, Height = 40, Fill = Brushes.Black };
                Canvas.SetLeft(bar, x);
                canvas.Children.Add(bar);
            }
            x += w;
        }
        return canvas;
    }

    private static string Amount(decimal v)
        => v.ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ');

    private static string Fit(string s, int width)
        => s.Length > width ? s[..width] : s;

    // ------------------------------------------------------------------
    // Raw spool directly: RAW datatype so the spooler passes bytes untouched.
    // ------------------------------------------------------------------
    private static class RawPrinter
    {
        /// <summary>
        /// Field order and Unicode strings must follow the level-1 document info layout read by
        /// StartDocPrinterW.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct DocInfo
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string DocName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string? OutputFile;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
            public string DataType;
        }

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);

        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int StartDocPrinter(nint handle, int level, ref DocInfo docInfo);

        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(nint handle);

        [System.Runtime.InteropServices.DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

        public static void Send(string printerName, string docName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out nint handle, nint.Zero))
            {
                throw new System.ComponentModel.Win32Exception(
                    System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
                    "imprimante «\u00a0" + printerName + "\u00a0» introuvable");
            }
            try
            {
                var doc = new DocInfo { DocName = docName, OutputFile = null, DataType = "RAW" };
                if (StartDocPrinter(handle, 1, ref doc) == 0)
                {
                    throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                }
                try
                {
                    StartPagePrinter(handle);
                    // A short write counts as failure, just like a false return.
                    if (!WritePrinter(handle, bytes, bytes.Length, out int written) || written != bytes.Length)
                    {
                        throw new System.ComponentModel.Win32Exception(
                            System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "envoi incomplet");
                    }
                    EndPagePrinter(handle);
                }
                finally
                {
                    // The nested finally blocks undo in reverse order: the document is ended even
                    // when writing fails, then the handle is closed.
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }
    }
}

public sealed record ReceiptLine(
    string Text,
    bool Bold = false,
    bool Large = false,
    bool Center = false,
    // Code-barres : si renseigné, la ligne devient un code-barres (Code128)
    // rendu par les vecteurs WPF (pilote) et en ESC/POS (RAW). Normalement = Text.
    string? Barcode = null);

/// <summary>Options d'impression de ticket (POCO côté officine).</summary>
public sealed class PrinterSettings
{
    /// <summary>File d'attente ESC/POS. Vide = imprimante Windows par défaut.</summary>
    public string? Name { get; set; }
    /// <summary>Auto = ESC/POS si une imprimante est nommée, sinon Windows ; ou EscPos/Windows/None.</summary>
    public string Mode { get; set; } = "Auto";
    public bool OpenDrawer { get; set; }
    /// <summary>Largeur ESC/POS : 48 caractères par défaut.</summary>
    public int Columns { get; set; } = 48;
    /// <summary>Largeur Windows : 42 caractères par défaut.</summary>
    public int WindowsColumns { get; set; } = 42;
    public string[] Header { get; set; } = ["Pharmacie"];
    public string[] Footer { get; set; } = ["Merci de votre visite.", "Pharméo, logiciel d'officine"];
}

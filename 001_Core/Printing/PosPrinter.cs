using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using SELNONOR.Desktop.Core.Models;

namespace SELNONOR.Desktop.Core.Printing;

/// <summary>
/// Impression des tickets du POS : l'imprimante thermique est adressée directement
/// (spouleur Windows, format d'impression RAW, en ESC/POS : c'est le seul moyen de
/// couper le papier et d'ouvrir le tiroir-caisse). Sinon, le ticket part comme un
/// document ordinaire vers l'imprimante Windows par défaut.
/// </summary>
public sealed class PosPrinter
{
    private readonly PrinterSettings _settings;
    private readonly Encoding _encoding;

    public PosPrinter(PrinterSettings settings)
    {
        _settings = settings;
        // Pages de code demandées par les réglages (858 par défaut).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // An unknown or unsupported encoding name falls back to code page 858 instead of failing
        // construction.
        try { _encoding = Encoding.GetEncoding(settings.Encoding); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { _encoding = Encoding.GetEncoding(858); }
    }

    public PrinterSettings Settings => _settings;

    /// <summary>Mode effectif : <c>auto</c>, <c>escpos</c>, <c>windows</c> ou <c>none</c>.</summary>
    private string Mode => (_settings.Mode ?? "Auto").Trim().ToLowerInvariant();

    /// <summary>Vrai si le ticket part en ESC/POS vers l'imprimante thermique nommée dans les réglages.</summary>
    public bool UsesEscPos => (Mode == "auto" || Mode == "escpos") && !string.IsNullOrWhiteSpace(_settings.Name);

    /// <summary>Vrai si le ticket sera effectivement envoyé quelque part.</summary>
    public bool IsConfigured => Mode != "none";

    /// <summary>Largeur effective du ticket, en caractères.</summary>
    public int Columns => Math.Clamp(UsesEscPos ? _settings.Columns : _settings.WindowsColumns, 24, 64);

    /// <summary>Imprimante visée, pour l'affichage dans les réglages.</summary>
    public string TargetLabel => !IsConfigured ? "aucune (impression désactivée)" : (UsesEscPos ? $"{_settings.Name} (ticket thermique)" : "imprimante Windows par défaut");

    /// <summary>
    /// Imprime un ticket, sur l'imprimante thermique ou sur l'imprimante Windows par défaut.
    /// </summary>
    /// <returns>Le message d'erreur à afficher, ou <c>null</c> si tout s'est bien passé.</returns>
    public string? Print(IReadOnlyList<PrintLine> lines, string docName, bool openDrawer = false, string? qr = null)
    {
        // Mode none returns no error and prints nothing, so callers never see a message for it.
        if (!IsConfigured) return null;
        try
        {
            if (UsesEscPos)
                RawPrinter.Send(_settings.Name, docName, EscPos(lines, cut: true, drawer: openDrawer && _settings.OpenDrawer, qr: qr));
            else
                WindowsPrint(lines, docName);
            return null;
        }
        catch (Exception ex)
        {
            // Every failure becomes a message for the user; nothing is thrown to the caller.
            return $"Impression impossible ({ex.Message}). Vérifiez l'imprimante dans les réglages.";
        }
    }

    /// <summary>Ouvre uniquement le tiroir-caisse, sans rien imprimer.</summary>
    public string? OpenDrawer()
    {
        // Only the raw ESC/POS path can open the drawer, so Windows mode gets a message instead.
        if (!UsesEscPos)
            return "Le tiroir s'ouvre par l'imprimante thermique\u00A0: renseignez son nom dans les réglages.";
        try
        {
            // The same reset as the start of a ticket, followed by the same drawer bytes that
            // EscPos appends.
            RawPrinter.Send(_settings.Name, "Tiroir", [0x1B, 0x40, 0x1B, 0x70, 0x00, 0x19, 0xFA]);
            return null;
        }
        catch (Exception ex)
        {
            return $"Tiroir impossible à ouvrir ({ex.Message}).";
        }
    }

    /// <summary>Imprime une page d'exemple pour vérifier la largeur et les accents.</summary>
    public string? PrintTest()
    {
        var columns = Columns;
        var lines = new List<PrintLine>
        {
            new("Page de test", Bold: true, Large: true, Center: true),
            new(new string('-', columns)),
            new("Accents : é è ê à ç ù ô î É"),
            new("Montant : 12 500 FCFA"),
            new(new string('0', columns)),
            new($"Largeur : {columns} caractères"),
            new($"Table ESC t : {_settings.CodePage}, encodage : {_settings.Encoding}"),
        };
        return Print(lines, "Page de test", false, "SELNONOR-TEST");
    }

    /// <summary>Texte à gauche, montant aligné à droite, sur la largeur donnée.</summary>
    public static string Pair(string left, string right, int width)
    {
        // One column is kept for the separating space. With width 32 and right "12 500", space is
        // 25.
        var space = width - right.Length - 1;
        // Below four columns the two parts are joined and truncated, so the amount itself may be
        // cut.
        if (space < 4)
            return Fit(left + " " + right, width);
        var l = Fit(left, space);
        // Padding fills the gap exactly: left "Riz" at width 32 with a six-character amount gives
        // 23 spaces.
        return l + new string(' ', width - l.Length - right.Length) + right;
    }

    /// <summary>Tronque le texte à la largeur donnée.</summary>
    public static string Fit(string s, int width) => s.Length <= width ? s : s[..width];

    // -- ESC/POS --------------------------------------------------------------

    /// <summary>Construit les octets ESC/POS d'un ticket.</summary>
    public byte[] BuildEscPos(IReadOnlyList<PrintLine> lines, bool cut, bool drawer, int feed = 3, string? qr = null, byte qrSize = 6)
        => EscPos(lines, cut, drawer, feed, qr, qrSize);

    /// <summary>Envoi brut direct à une file d'impression.</summary>
    public static void SendRaw(string printerName, string docName, byte[] bytes)
        => RawPrinter.Send(printerName, docName, bytes);

    /// <summary>Imprime le ticket sur l'imprimante Windows par défaut.</summary>
    public static void PrintToWindows(IReadOnlyList<PrintLine> lines, string docName)
        => WindowsPrint(lines, docName);

    private byte[] EscPos(IReadOnlyList<PrintLine> lines, bool cut, bool drawer, int feed = 3, string? qr = null, byte qrSize = 6)
    {
        using var ms = new MemoryStream();
        void Raw(byte[] b) => ms.Write(b, 0, b.Length);
        void Txt(string s) { var b = _encoding.GetBytes(s); ms.Write(b, 0, b.Length); }

        // Every ticket starts from a printer reset, so styles left by an earlier job do not carry
        // over.
        Raw([0x1B, 0x40]);                                      // initialiser
        // Clamped to 0..255 so the byte cast cannot wrap.
        Raw([0x1B, 0x74, (byte)Math.Clamp(_settings.CodePage, 0, 255)]); // table de caractères
        foreach (var l in lines)
        {
            // Alignment, bold and size are set again for every line, so no line inherits the
            // previous line's style.
            Raw([0x1B, 0x61, (byte)(l.Center ? 1 : 0)]);        // alignement
            Raw([0x1B, 0x45, (byte)(l.Bold ? 1 : 0)]);          // gras
            Raw([0x1D, 0x21, (byte)(l.Large ? 0x11 : 0x00)]);   // double hauteur et largeur
            Txt(l.Text + "\n");
        }
        // Size and bold are reset so the QR section and the feed lines print in normal style.
        Raw([0x1D, 0x21, 0x00]); Raw([0x1B, 0x45, 0x00]);
        if (!string.IsNullOrWhiteSpace(qr))
        {
            // Non-ASCII characters in the QR text become '?' when encoded.
            var d = Encoding.ASCII.GetBytes(qr);
            // The length field counts the data plus three. "SELNONOR-TEST" (13 bytes) gives 16,
            // sent low byte first as 16, 0.
            var lenP1 = d.Length + 3;
            Raw([0x1B, 0x61, 1]);
            Raw([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]);     // modèle QR 2
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, qrSize]);         // taille module
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31]);           // correction d'erreur
            Raw([0x1D, 0x28, 0x6B, (byte)(lenP1 % 256), (byte)(lenP1 / 256), 0x31, 0x50, 0x30]); // données
            ms.Write(d, 0, d.Length);
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30]);           // imprimer
            Txt("\n");
        }
        // Alignment is reset to left after the centred QR.
        Raw([0x1B, 0x61, 0]);
        // The feed is emitted before the cut and drawer commands.
        Txt(new string('\n', feed));
        if (cut) Raw([0x1D, 0x56, 0x42, 0x00]);
        if (drawer) Raw([0x1B, 0x70, 0x00, 0x19, 0xFA]);
        return ms.ToArray();
    }

    // -- Rendu et envoi Windows -----------------------------------------------

    /// <summary>
    /// Rendu WPF vers l'imprimante Windows par défaut, en police monospace.
    /// </summary>
    private static void WindowsPrint(IReadOnlyList<PrintLine> lines, string docName)
    {
        // No dialog is shown; the printer is the default queue picked up by PrintDialog.
        var dialog = new PrintDialog();
        if (dialog.PrintQueue == null)
            throw new InvalidOperationException("aucune imprimante Windows par défaut");
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            PagePadding = new Thickness(12),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = dialog.PrintableAreaWidth,
        };
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var line in lines)
            panel.Children.Add(new TextBlock
            {
                Text = line.Text.Length == 0 ? " " : line.Text,
                FontFamily = document.FontFamily,
                FontSize = line.Large ? 19.8 : 11,
                FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = line.Center ? TextAlignment.Center : TextAlignment.Left,
            });
        document.Blocks.Add(new BlockUIContainer(panel));
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, docName);
    }

    /// <summary>Impression par le spouleur Windows au format RAW, indispensable pour ESC/POS.</summary>
    private static class RawPrinter
    {
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out nint handle, nint defaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(nint handle);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(nint handle, int level, ref DocInfo docInfo);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(nint handle);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(nint handle);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(nint handle);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(nint handle, byte[] bytes, int count, out int written);

        /// <summary>Envoie les octets bruts au pilote (format RAW).</summary>
        public static void Send(string printerName, string docName, byte[] bytes)
        {
            // Calls run in a fixed order: open, start document, start page, write, end page, end
            // document, close. The finally blocks still end the document and close the handle when
            // the write fails.
            if (!OpenPrinter(printerName, out var handle, nint.Zero))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), $"imprimante {printerName} introuvable");
            try
            {
                // The RAW data type sends the bytes to the printer as they are, without driver
                // rendering.
                var doc = new DocInfo { DocName = docName, OutputFile = null, DataType = "RAW" };
                // Level 1 matches DocInfo, whose three string fields must stay in this order.
                if (StartDocPrinter(handle, 1, ref doc) == 0) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    StartPagePrinter(handle);
                    // A partial write counts as a failure, just like a rejected one.
                    if (!WritePrinter(handle, bytes, bytes.Length, out var written) || written != bytes.Length)
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "envoi incomplet");
                    EndPagePrinter(handle);
                }
                finally { EndDocPrinter(handle); }
            }
            finally { ClosePrinter(handle); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string DocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? OutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType;
        }
    }
}

/*
 * Prints receipt lines as a paginated WPF document on a Windows print queue instead of sending raw
 * printer bytes. `Drucken` looks up a named queue and `MitDialog` lets the user pick one; both
 * hand off to `Setzen`. `Setzen` builds a monospaced flow document and prints it.
 * `IstSeitendrucker` guesses from the driver and queue name whether a printer produces pages such
 * as PDF, and keeps each answer per name in a shared, locked cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using Kasse.Core.Beleg;

namespace Kasse.App;

/// <summary>
/// Druckt über einen WINDOWS-Drucker – nicht als ESC/POS-Bytestrom, sondern als Dokument,
/// etwa für PDF- oder XPS-Drucker.
/// </summary>
internal static class WindowsDruck
{
    /// <summary>
    /// Searches local and connected queues, matching either the full name or the short name,
    /// ignoring case. It returns null if neither matches.
    /// </summary>
    private static System.Printing.PrintQueue? Warteschlange(string name)
    {
        var server = new LocalPrintServer();
        return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
            .FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ob es ein Seitendrucker ist – PDF, XPS, Fax, OneNote.</summary>
    private static readonly Dictionary<string, bool> Seitendrucker = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first call for a name queries the print system and every later call returns the cached
    /// answer. The lookup and the store are separate locked steps, so two threads can both compute
    /// the answer for a new name.
    /// </summary>
    public static bool IstSeitendrucker(string name)
    {
        lock (Seitendrucker) if (Seitendrucker.TryGetValue(name, out var gemerkt)) return gemerkt;
        bool gefunden;
        try
        {
            using var warteschlange = Warteschlange(name);
            // The driver name and the printer name are joined, so a match in either one counts.
            // For example, a queue named `Büro PDF` matches even if its driver name does not.
            var treiber = (warteschlange?.QueueDriver?.Name ?? "") + " " + name;
            gefunden = new[] { "PDF", "XPS", "OneNote", "Fax" }.Any(s => treiber.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is PrintQueueException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // If the print system cannot be queried, only `PDF` or `XPS` in the given name counts,
            // and that fallback result is cached as well.
            gefunden = name.Contains("PDF", StringComparison.OrdinalIgnoreCase) || name.Contains("XPS", StringComparison.OrdinalIgnoreCase);
        }
        lock (Seitendrucker) Seitendrucker[name] = gefunden;
        return gefunden;
    }

    /// <summary>
    /// Der Bon als Dokument auf dem genannten Drucker.
    /// </summary>
    public static void Drucken(string drucker, IReadOnlyList<DruckZeile> zeilen, string titel)
    {
        // A name that matches no queue throws here, before any document is built.
        using var warteschlange = Warteschlange(drucker) ?? throw new InvalidOperationException("Drucker „" + drucker + "“ nicht gefunden.");
        var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = warteschlange };
        Setzen(dialog, zeilen, titel);
    }

    public static void MitDialog(System.Windows.Window besitzer, IReadOnlyList<DruckZeile> zeilen, string titel)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // A cancelled or closed dialog returns without printing anything.
        if (!(dialog.ShowDialog() ?? false)) return;
        Setzen(dialog, zeilen, titel);
    }

    /// <summary>
    /// Lays the lines out as a single `Section` on a page the size of the printable area, falling
    /// back to fixed sizes when the dialog reports none. A user cancel while printing is ignored,
    /// and other print-system errors are rethrown as `InvalidOperationException` with the same
    /// message.
    /// </summary>
    private static void Setzen(System.Windows.Controls.PrintDialog dialog, IReadOnlyList<DruckZeile> zeilen, string titel)
    {
        var schrift = new System.Windows.Media.FontFamily("Consolas");
        var dokument = new System.Windows.Documents.FlowDocument
        {
            FontFamily = schrift, FontSize = 11,
            PagePadding = new System.Windows.Thickness(48),       // ~1.3 cm Rand rundum
            ColumnWidth = double.PositiveInfinity,
            PageWidth = dialog.PrintableAreaWidth > 0 ? dialog.PrintableAreaWidth : 793.7,
            PageHeight = dialog.PrintableAreaHeight > 0 ? dialog.PrintableAreaHeight : 1122.5,
        };
        var feld = new System.Windows.Documents.Section { BorderThickness = new System.Windows.Thickness(0), BorderBrush = System.Windows.Media.Brushes.Black };

        foreach (var zeile in zeilen)
        {
            var absatz = new System.Windows.Documents.Paragraph { Margin = new System.Windows.Thickness(0), LineHeight = 14, TextAlignment = System.Windows.TextAlignment.Left };
            switch (zeile.Art)
            {
                case DruckArt.Gross:
                    absatz.Inlines.Add(new System.Windows.Documents.Run(zeile.Text.Trim()) { FontSize = 16, FontWeight = System.Windows.FontWeights.Bold });
                    absatz.LineHeight = 22;
                    break;
                case DruckArt.Mittig:
                    absatz.Inlines.Add(new System.Windows.Documents.Run(zeile.Text.Trim()));
                    absatz.TextAlignment = System.Windows.TextAlignment.Center;
                    break;
                case DruckArt.QrCode:
                    // The QR image goes straight into the section as its own block, and `continue`
                    // skips adding the empty paragraph.
                    feld.Blocks.Add(new System.Windows.Documents.BlockUIContainer(new System.Windows.Controls.Image
                    {
                        Source = EBonKasse.Bild(zeile.Text), Width = 132, Height = 132,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    }) { Margin = new System.Windows.Thickness(0, 6, 0, 6) });
                    continue;
                case DruckArt.Barcode:
                    absatz.Inlines.Add(new System.Windows.Documents.Run("Barcode: " + zeile.Text));
                    break;
                case DruckArt.SchnittOhneText:
                    // This line kind produces no output in the document.
                    continue;
                default:
                    absatz.Inlines.Add(new System.Windows.Documents.Run(zeile.Text));
                    break;
            }
            feld.Blocks.Add(absatz);
        }
        // The right margin narrows the content to a fixed width. For example, with a page width of
        // 793.7 the margin is 793.7 − 96 − 340 = 357.7, and `Math.Max` keeps it from going
        // negative on narrow pages.
        feld.Margin = new System.Windows.Thickness(0, 0, System.Math.Max(0, dokument.PageWidth - 96 - 340), 0);
        dokument.Blocks.Add(feld);

        try { dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)dokument).DocumentPaginator, titel); }
        catch (System.Printing.PrintingCanceledException) { }
        catch (System.Printing.PrintSystemException e) { throw new InvalidOperationException(e.Message, e); }
    }
}

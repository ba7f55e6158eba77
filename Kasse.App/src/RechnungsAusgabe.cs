/*
 * Prints, displays and exports invoices, and prints dunning letters, for the open item stored
 * under an invoice number. Loading follows the open item to its sale and its customer, and stops
 * with an InvalidOperationException at the first missing link. Printing and export first list any
 * missing invoice details and let the user cancel. Page printing lays out the monospaced text as a
 * flow document, and returns false when the print dialog is cancelled. Journal entries and the new
 * dunning level are written only after printing or saving has gone through.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Rechnung (7.2) als Ausdruck, E-Rechnung (7.2.1) und Mahnung (Handbuch 11). Alle drei bauen auf dem Beleg
/// des Verkaufs und dem offenen Posten des Kunden auf.
/// </summary>
public static class RechnungsAusgabe
{
    /// <summary>
    /// This reads the current context on every access.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// The order matters: the open item supplies both the sale id and the customer number.
    /// </summary>
    private static (Vorgang V, OffenerPosten Op, Kunde Kunde) Laden(string rechnungsNr)
    {
        OffenerPosten op = K.Stamm.OffenerPosten(rechnungsNr) ?? throw new InvalidOperationException($"Rechnung {rechnungsNr} ist unbekannt.");
        Vorgang beleg = K.Vorgaenge.Laden(op.VorgangId)
            ?? throw new InvalidOperationException($"Der Bon zur Rechnung {rechnungsNr} fehlt.");
        Kunde kunde = K.Stamm.Kunde(op.KundeNr) ?? throw new InvalidOperationException($"Kunde {op.KundeNr} zur Rechnung fehlt.");
        return (beleg, op, kunde);
    }

    /// <summary>
    /// This returns true when nothing is missing, or when the user chooses to continue despite the
    /// listed gaps.
    /// </summary>
    private static bool AngabenOk(Window besitzer, OffenerPosten op, Kunde kunde)
    {
        IReadOnlyList<string> offen = Rechnungsdokument.FehlendeAngaben(op, kunde, K.Stamm.BelegEinstellungen());
        return offen.Count == 0 || MessageBox.Show(besitzer,
            "Für eine vollständige Rechnung fehlen noch:\n\n• " + string.Join("\n• ", offen) + "\n\nTrotzdem fortfahren?",
            "Rechnung", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>Ganze Rechnungsseite(n) drucken, mit einstellbarem oberen Rand (Briefpapier, 27.3).</summary>
    private static bool Seite(string text, string titel)
    {
        RechnungsAngaben angaben = K.Stamm.BelegEinstellungen().Rechnung;
        PrintDialog drucker = new();
        // If the printer rejects A5 here, the exception is ignored and the dialog opens with its
        // own paper size.
        if (angaben.A5)
        {
            try { drucker.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5); }
            catch (InvalidOperationException) { }
        }
        if (drucker.ShowDialog() != true) { return false; }
        // A5 in geräteunabhängigen Einheiten (1/96 Zoll)
        const double A5Breit = 148 / 25.4 * 96, A5Hoch = 210 / 25.4 * 96;
        // A5 uses fixed sizes: 148 mm gives about 559.4 units and 210 mm about 793.7. Other paper
        // takes the printable area the dialog reports.
        double breit = angaben.A5 ? A5Breit : drucker.PrintableAreaWidth;
        double hoch = angaben.A5 ? A5Hoch : drucker.PrintableAreaHeight;
        // The letterhead margin is given in millimetres; 45 mm becomes about 170.1 units. Zero or
        // less falls back to 40 units on A5 and 60 otherwise.
        double randOben = angaben.BriefpapierRandOben > 0 ? angaben.BriefpapierRandOben * (96 / 25.4) : (angaben.A5 ? 40 : 60);
        System.Windows.Documents.FlowDocument doc = new(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)))
        {
            // The monospaced font keeps the text columns aligned, and an infinite column width
            // stops the flow document from splitting the page into columns.
            FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = angaben.A5 ? 8 : 11,
            PagePadding = angaben.A5 ? new Thickness(40, randOben, 30, 40) : new Thickness(72, randOben, 60, 60),
            PageWidth = breit, PageHeight = hoch, ColumnWidth = double.PositiveInfinity,
        };
        drucker.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, titel);
        return true;
    }

    /// <summary>Rechnung drucken (7.2) und im Journal vermerken.</summary>
    public static void Drucken(Window besitzer, string rechnungsNr)
    {
        Hilfen.Versuchen(besitzer, () =>
        {
            (Vorgang v, OffenerPosten op, Kunde kunde) = Laden(rechnungsNr);
            if (!AngabenOk(besitzer, op, kunde)) { return; }
            if (!Seite(Rechnungsdokument.Text(v, op, kunde, K.Stamm.BelegEinstellungen(), K.Zeitzone), "Rechnung " + rechnungsNr))
            {
                return;
            }
            // This is logged only when the print dialog was confirmed, together with the name of
            // the logged-in user if there is one.
            K.Journal.Schreiben("RechnungGedruckt", new { RechnungsNr = rechnungsNr }, K.Angemeldet?.Anzeige);
        });
    }

    /// <summary>Mahnung der Stufe 1–3 drucken und die Stufe am Rechnungseintrag setzen.</summary>
    public static void MahnungDrucken(Window besitzer, string rechnungsNr)
    {
        Hilfen.Versuchen(besitzer, () =>
        {
            // A dunning letter needs only the open item and the customer. It loads no sale and
            // runs no missing-details check.
            OffenerPosten op = K.Stamm.OffenerPosten(rechnungsNr) ?? throw new InvalidOperationException($"Rechnung {rechnungsNr} ist unbekannt.");
            Kunde kunde = K.Stamm.Kunde(op.KundeNr) ?? throw new InvalidOperationException($"Kunde {op.KundeNr} fehlt.");
            DateOnly heute = DateOnly.FromDateTime(DateTime.Today);
            // An item due today still counts as not yet due, so it triggers the question.
            if (op.Faellig >= heute && MessageBox.Show(besitzer, "Die Rechnung ist noch nicht fällig. Trotzdem mahnen?",
                "Mahnung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The level rises by one and stops at 3, so 0 gives 1, 2 gives 3 and 3 stays at 3.
            int stufe = Math.Min(3, op.Mahnstufe + 1);
            if (!Seite(Rechnungsdokument.Mahnung(op, kunde, K.Stamm.BelegEinstellungen(), K.Zeitzone, stufe, heute),
                Rechnungsdokument.MahnstufeText(stufe) + " " + rechnungsNr))
            {
                return;
            }
            // The level is stored with today's date only after the letter has been sent to the
            // printer.
            K.Stamm.Mahnen(rechnungsNr, heute, K.Angemeldet);
        });
    }

    /// <summary>Rechnung als Text auf dem Bildschirm zeigen.</summary>
    public static void Zeigen(Window besitzer, string rechnungsNr)
    {
        // Showing the invoice on screen skips the missing-details check and writes no journal
        // entry.
        Hilfen.Versuchen(besitzer, () =>
        {
            (Vorgang v, OffenerPosten op, Kunde kunde) = Laden(rechnungsNr);
            Hilfen.TextZeigen(besitzer, "Rechnung " + rechnungsNr,
                Rechnungsdokument.Text(v, op, kunde, K.Stamm.BelegEinstellungen(), K.Zeitzone));
        });
    }

    /// <summary>XRechnung als Datei speichern (7.2.1).</summary>
    public static void XRechnungSpeichern(Window besitzer, string rechnungsNr)
    {
        Hilfen.Versuchen(besitzer, () =>
        {
            (Vorgang v, OffenerPosten op, Kunde kunde) = Laden(rechnungsNr);
            if (!AngabenOk(besitzer, op, kunde)) { return; }
            Microsoft.Win32.SaveFileDialog dialog = new()
            {
                FileName = "XRechnung_" + rechnungsNr + ".xml", Filter = "XRechnung (*.xml)|*.xml",
                Title = "E-Rechnung speichern",
            };
            if (dialog.ShowDialog(besitzer) != true) { return; }
            // UTF8Encoding(false) writes the XML without a byte order mark.
            File.WriteAllText(dialog.FileName, Rechnungsdokument.XRechnung(v, op, kunde, K.Stamm.BelegEinstellungen(), K.Zeitzone),
                new System.Text.UTF8Encoding(false));
            // The journal entry and the confirmation follow the write, so neither appears if
            // writing the file fails.
            K.Journal.Schreiben("ERechnungErzeugt", new { RechnungsNr = rechnungsNr }, K.Angemeldet?.Anzeige);
            MessageBox.Show(besitzer, "Die E-Rechnung wurde gespeichert:\n" + dialog.FileName,
                "E-Rechnung", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }
}

/*
 * Prints shelf labels for a chosen set of articles onto A4 label sheets. Zeigen asks for article
 * numbers or a product group, copies per article and the first free field. It turns the selection
 * into a list of label data, with each article repeated once per copy. Dokument lays that list out
 * as fixed pages of 3 × 8 fields. Etikett draws one field: text lines and, if there is an EAN, a
 * barcode made of rectangles. Input and lookup errors are thrown inside Hilfen.Versuchen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Regal-Etiketten auf einem A4-Etikettenbogen, gedruckt über den Windows-Druckerdialog.
/// </summary>
public static class EtikettenDruck {
    /// <summary>Ein Millimeter in geräteunabhängigen Einheiten (1/96 Zoll).</summary>
    private const double Mm = 96.0 / 25.4;

    /// <summary>
    /// Read anew on every access.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>Fragt die Auswahl ab — einzelne Artikelnummern, eine Warengruppe oder alle — und schickt sie zum Druck.</summary>
    public static void Zeigen(Window besitzer) {
        // The answers arrive in this order: feld[0] numbers, feld[1] group, feld[2] copies,
        // feld[3] first field. A null result means the form was cancelled.
        var feld = Hilfen.Formular(besitzer, "Regal-Etiketten", ("Artikelnummern (mit Komma, leer = alle)", ""),
                                   ("oder Warengruppe Nr.", ""), ("Etiketten je Artikel", "1"), ("Erstes freies Feld auf dem Bogen (1–24)", "1"));
        if (feld is null) return;

        Hilfen.Versuchen(besitzer, () => {
            var artikel = K.Stamm.Artikel().Where(a => a.Aktiv);
            // An explicit list takes precedence over the group filter. Entries may be separated by
            // commas, semicolons or spaces. Each entry is looked up first as an article number,
            // then as a code. The first unknown entry throws and stops the whole print.
            if (feld[0].Length > 0)
                artikel = [.. feld[0].Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => K.Stamm.Artikel(n) ?? K.Stamm.NachCode(n) ?? throw new ArgumentException($"Artikel {n} gibt es nicht."))];
            else if (feld[1].Length > 0) {
                var wg = Hilfen.ZahlLesen(feld[1], "Warengruppe");
                // The group filter applies only to active articles.
                artikel = artikel.Where(a => a.WarengruppeNr == wg);
            }
            // Copies below 1, including 0 and negative numbers, become 1.
            var anzahl = Math.Max(1, Hilfen.ZahlLesen(feld[2], "Anzahl"));
            // The value is clamped to 1–24 and then made zero-based. For example, 30 becomes index
            // 23 and 0 becomes index 0.
            var start = Math.Clamp(Hilfen.ZahlLesen(feld[3], "Erstes Feld"), 1, 24) - 1;
            // Copies of one article stay together, and articles stay in their original order.
            var daten = artikel.SelectMany(a => Enumerable.Repeat(Etiketten.Daten(a), anzahl)).ToList();
            if (daten.Count == 0) throw new InvalidOperationException("Keine Artikel ausgewählt.");

            var dialog = new PrintDialog();
            // Cancelling the print dialog ends quietly, without printing and without an error.
            if (dialog.ShowDialog() != true) return;
            dialog.PrintDocument(Dokument(daten, start).DocumentPaginator, "Regal-Etiketten");
        });
    }

    /// <summary>Bogen A4 mit 3 × 8 Feldern zu 70 × 37 mm; der erste Bogen beginnt beim gewählten freien Feld.</summary>
    private static FixedDocument Dokument(IReadOnlyList<EtikettDaten> daten, int start) {
        var dokument = new FixedDocument();
        // Three columns of 70 mm fill the 210 mm width. Eight rows of 37 mm plus the 0.5 mm top
        // offset take 296.5 of the 297 mm height.
        double breite = 70 * Mm, hoehe = 37 * Mm, oben = 0.5 * Mm;
        var feld = start;
        FixedPage? seite = null;
        foreach (var d in daten) {
            // A new page starts before the first label and again whenever 24 fields are used. Only
            // the first page begins at the chosen field; later pages start at field 0. For
            // example, start 22 with 5 labels fills fields 22 and 23, then fields 0, 1 and 2 on
            // page 2.
            if (seite is null || feld >= 24) {
                if (seite is not null) feld = 0;
                seite = new FixedPage { Width = 210 * Mm, Height = 297 * Mm };
                var seitenInhalt = new PageContent();
                ((System.Windows.Markup.IAddChild)seitenInhalt).AddChild(seite);
                dokument.Pages.Add(seitenInhalt);
            }
            var etikett = Etikett(d, breite, hoehe);
            // Fields run row by row: column is feld % 3 and row is feld / 3. For example, field 7
            // sits at column 1 and row 2, so left is 70 mm and top is 0.5 + 74 mm.
            FixedPage.SetLeft(etikett, (feld % 3) * breite);
            FixedPage.SetTop(etikett, oben + (feld / 3) * hoehe);
            seite.Children.Add(etikett);
            feld++;
        }
        return dokument;
    }

    /// <summary>Ein Feld mit Bezeichnung, Preis, Grundpreis, Artikelnummer und, wenn vorhanden, EAN-13-Strichcode.</summary>
    private static UIElement Etikett(EtikettDaten d, double breite, double hoehe) {
        var c = new Canvas { Width = breite, Height = hoehe };
        // Without maxBreite, a line spans the label width minus 4 mm on each side. Text that is
        // too long is cut with an ellipsis.
        void Zeile(string t, double x, double y, double groesse, FontWeight gewicht, double? maxBreite = null) {
            var text = new TextBlock { Text = t, FontSize = groesse, FontWeight = gewicht, FontFamily = new("Segoe UI"),
                Width = maxBreite ?? breite - 8 * Mm, TextTrimming = TextTrimming.CharacterEllipsis };
            Canvas.SetLeft(text, x);
            Canvas.SetTop(text, y);
            c.Children.Add(text);
        }
        Zeile(d.Bezeichnung, 4 * Mm, 3 * Mm, 13, FontWeights.SemiBold);
        if (d.Zusatz is not null) Zeile(d.Zusatz, 4 * Mm, 9 * Mm, 9, FontWeights.Normal);
        // The price and the unit price are limited to 40 mm wide, because the barcode occupies the
        // right part of the field.
        Zeile(d.Preis, 4 * Mm, 13 * Mm, 26, FontWeights.Bold, 40 * Mm);
        if (d.Grundpreis is not null) Zeile(d.Grundpreis, 4 * Mm, 25 * Mm, 8, FontWeights.Normal, 40 * Mm);
        Zeile($"Art. {d.ArtikelNr}", 4 * Mm, 31 * Mm, 7, FontWeights.Normal, 30 * Mm);

        if (d.Ean is not null) {
            var muster = Kasse.Core.Beleg.Ean13.Muster(d.Ean);
            const double balkenBreite = 0.26 * Mm;
            // The barcode is 95 module widths of 0.26 mm, which is 24.7 mm, placed so it ends 4 mm
            // from the right edge. In a 70 mm field it therefore starts at 41.3 mm.
            double links = breite - 4 * Mm - 95 * balkenBreite, y = 15 * Mm, balkenHoehe = 14 * Mm;
            // Each '1' in the pattern becomes one black bar a single module wide; a '0' leaves a
            // gap.
            for (var i = 0; i < muster.Length; i++)
                if (muster[i] == '1') {
                    var balken = new Rectangle { Width = balkenBreite, Height = balkenHoehe, Fill = Brushes.Black };
                    Canvas.SetLeft(balken, links + i * balkenBreite);
                    Canvas.SetTop(balken, y);
                    c.Children.Add(balken);
                }
            // The digits are printed directly under the bars and are limited to the barcode's
            // width.
            Zeile(d.Ean, links, y + balkenHoehe, 7, FontWeights.Normal, 95 * balkenBreite);
        }
        return c;
    }
}

/*
 * Shows a table of purchase orders and offers actions on the selected row: create orders from the
 * reorder suggestion, show a printable order sheet, mark an order as ordered, book a goods
 * receipt, or cancel. Each action that changes data saves through K.Stamm and then calls Laden,
 * which rebuilds the table from stored orders. The table rows are Zeile objects, which pair an
 * order with its supplier's display name.
 */
using System.Text;
using Kasse.Core.Stammdaten;
using System.Windows;

namespace Kasse.App;

/// <summary>Bestellungen: Vorschlag aus dem Mindestbestand, Bestellschein zum Ausdrucken, Wareneingang.</summary>
public sealed class BestellFenster : ListenFenster
{
    /// <summary>
    /// The second argument of each Spalte call in the constructor names one of these string
    /// properties.
    /// </summary>
    public sealed record Zeile(Bestellung B, string Lieferant)
    {
        public string Nr => B.Nr.ToString();
        /// <summary>
        /// The stored UTC time is converted to the context's time zone before formatting. For
        /// example, 23:30 UTC in a zone at UTC+1 shows as the following day.
        /// </summary>
        public string Datum => TimeZoneInfo.ConvertTime(B.AngelegtUtc, KassenKontext.Aktuell.Zeitzone).ToString("dd.MM.yyyy");
        /// <summary>
        /// Any status other than the three named ones, including Storniert, falls to the default
        /// arm and shows as "storniert".
        /// </summary>
        public string Status => B.Status switch { BestellStatus.Offen => "angelegt", BestellStatus.Bestellt => "bestellt", BestellStatus.Geliefert => "geliefert", _ => "storniert" };
        public string Positionen => B.Positionen.Count.ToString();
        public string Summe => Hilfen.Euro(B.SummeCent);
    }

    public BestellFenster() : base("Bestellungen", "auch gelieferte und stornierte zeigen")
    {
        Spalte("Nr.", "Nr", 70); Spalte("Datum", "Datum", 100); Spalte("Lieferant", "Lieferant", 280);
        Spalte("Status", "Status", 100); Spalte("Pos.", "Positionen", 60); Spalte("Summe EK €", "Summe", 110);
        Knopf("Bestellvorschlag übernehmen", () => Hilfen.Versuchen(this, () =>
        {
            var vorschlag = K.Stamm.Bestellvorschlag();
            if (vorschlag.Count == 0) { MessageBox.Show(this, "Kein Artikel liegt unter dem Mindestbestand.", "Bestellvorschlag"); return; }
            // Artikel ohne Lieferant werden nur gemeldet, die Bestellungen mit Lieferant werden gespeichert
            var ohneLieferant = vorschlag.Where(b => b.LieferantNr.Length == 0).SelectMany(b => b.Positionen).ToList();
            // The count in the message below uses the same filter, so it matches the number of
            // orders saved here.
            foreach (var b in vorschlag.Where(b => b.LieferantNr.Length > 0)) K.Stamm.BestellungSpeichern(b, K.Angemeldet);
            Laden();
            MessageBox.Show(this, $"{vorschlag.Count(b => b.LieferantNr.Length > 0)} Bestellung(en) angelegt."
                + (ohneLieferant.Count == 0 ? "" : $"\n\nOhne Lieferant im Artikel (bitte nachtragen):\n{string.Join("\n", ohneLieferant.Select(p => p.ArtikelNr + " " + p.Bezeichnung))}"), "Bestellvorschlag");
        }));
        Knopf("Bestellschein", () =>
        {
            if (Tabelle.SelectedItem is Zeile z) Hilfen.TextZeigen(this, "Bestellung " + z.Nr, Bestellschein(z.B));
        });
        Knopf("Als bestellt markieren", () => Status(BestellStatus.Bestellt));
        Knopf("Wareneingang", Eingang);
        Knopf("Stornieren", () => Status(BestellStatus.Storniert));
        SchliessenKnopf();
    }

    /// <summary>
    /// Closed orders (delivered or cancelled) are rejected. Any other order is saved as a copy with
    /// the new status, so an open order can be cancelled directly and an ordered one can be marked
    /// ordered again.
    /// </summary>
    private void Status(BestellStatus s) => Hilfen.Versuchen(this, () =>
    {
        if (Tabelle.SelectedItem is not Zeile z) return;
        if (z.B.Status is BestellStatus.Geliefert or BestellStatus.Storniert) throw new InvalidOperationException("Diese Bestellung ist abgeschlossen.");
        K.Stamm.BestellungSpeichern(z.B with { Status = s }, K.Angemeldet);
        Laden();
    });

    private void Eingang()
    {
        if (Tabelle.SelectedItem is not Zeile z) return;
        // Only positions with a remaining quantity are offered. With Menge 10 and Geliefert 4, the
        // field is prefilled with 6.
        var offen = z.B.Positionen.Where(p => p.Geliefert < p.Menge).ToList();
        if (offen.Count == 0) return;
        var v = Hilfen.Formular(this, "Wareneingang Bestellung " + z.Nr, offen.Select(p => ($"{p.ArtikelNr} {p.Bezeichnung} (offen {p.Menge - p.Geliefert:0.###})", (p.Menge - p.Geliefert).ToString("0.###"))).ToArray());
        if (v is null) return;
        Hilfen.Versuchen(this, () =>
        {
            // Form values match the open positions by index. Two open positions with the same
            // article number would make ToDictionary throw.
            var eingang = offen.Select((p, i) => (p.ArtikelNr, Hilfen.MengeLesen(v[i], p.ArtikelNr))).ToDictionary(x => x.ArtikelNr, x => x.Item2);
            K.Stamm.BestellungEingang(z.B.Nr, eingang, K.Angemeldet);
            Laden();
        });
    }

    /// <summary>
    /// Builds the order sheet as fixed-width plain text. If the supplier cannot be found, only its
    /// number is printed and the address lines are left out.
    /// </summary>
    private static string Bestellschein(Bestellung b)
    {
        var lieferant = KassenKontext.Aktuell.Stamm.Lieferant(b.LieferantNr);
        var firma = KassenKontext.Aktuell.Stamm.BelegEinstellungen().Firma;
        var s = new StringBuilder();
        s.AppendLine($"{firma.Name}, {firma.Strasse}, {firma.PlzOrt}").AppendLine();
        s.AppendLine(lieferant?.Name ?? b.LieferantNr);
        if (lieferant?.Strasse is { } l) s.AppendLine(l);
        if (lieferant is not null) s.AppendLine((lieferant.Plz + " " + lieferant.Ort).Trim());
        s.AppendLine().AppendLine($"BESTELLUNG Nr. {b.Nr} vom {TimeZoneInfo.ConvertTime(b.AngelegtUtc, KassenKontext.Aktuell.Zeitzone):dd.MM.yyyy}");
        if (lieferant?.UnsereKundennummer is { } k) s.AppendLine("Unsere Kundennummer: " + k);
        s.AppendLine().AppendLine($"{"Ihre Art.-Nr.",-14} {"Bezeichnung",-34} {"Menge",8} {"EK €",9}");
        // The supplier's own article number is preferred. Descriptions longer than 34 characters
        // are cut so the columns stay aligned.
        foreach (var p in b.Positionen) s.AppendLine($"{p.LieferantenArtikelNr ?? p.ArtikelNr,-14} {(p.Bezeichnung.Length > 34 ? p.Bezeichnung[..34] : p.Bezeichnung),-34} {p.Menge,8:0.###} {Hilfen.Euro(p.EkCent),9}");
        s.AppendLine().AppendLine($"Summe netto: {Hilfen.Euro(b.SummeCent)} €");
        return s.ToString();
    }

    /// <summary>
    /// The checkbox decides whether delivered and cancelled orders are listed. The supplier name is
    /// looked up for each order, and the supplier number is used when no supplier is found.
    /// </summary>
    protected override void Laden() => Tabelle.ItemsSource = K.Stamm.Bestellungen(AlleZeigen.IsChecked == true)
        .Select(b => new Zeile(b, K.Stamm.Lieferant(b.LieferantNr)?.Name ?? b.LieferantNr)).ToList();
}

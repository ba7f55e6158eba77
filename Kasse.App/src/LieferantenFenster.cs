/*
 * Lists suppliers and lets the user create or edit one through a single form whose answers are
 * mapped back by position into a new Lieferant and saved. After each save the list is reloaded,
 * hiding inactive suppliers unless the checkbox is set.
 */
using System.Windows.Controls;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>Lieferantenliste (Bestellkarte). Doppelklick ändert, „Neu" legt an.</summary>
public sealed class LieferantenFenster : ListenFenster
{
    public sealed record Zeile(Lieferant L)
    {
        public string Nummer => L.Nummer;
        public string Name => L.Name;
        public string Ort => (L.Plz + " " + L.Ort).Trim();
        public string Telefon => L.Telefon ?? "";
        public string Email => L.Email ?? "";
        /// <summary>
        /// Counts the articles of this supplier by reading the full article list every time the
        /// cell value is read.
        /// </summary>
        public string Artikel => KassenKontext.Aktuell.Stamm.Artikel().Count(a => a.LieferantNr == L.Nummer).ToString();
    }

    public LieferantenFenster() : base("Lieferanten", "auch inaktive Lieferanten zeigen")
    {
        Spalte("Nr.", "Nummer", 90);
        Spalte("Name", "Name", 260);
        Spalte("Ort", "Ort", 180);
        Spalte("Telefon", "Telefon", 140);
        Spalte("E-Mail", "Email", 200);
        Spalte("Artikel", "Artikel", 70);
        Knopf("Neu", () => Bearbeiten(new Lieferant
        {
            Nummer = (K.Stamm.Lieferanten().Select(l => int.TryParse(l.Nummer, out var n) ? n : 0)
                          .DefaultIfEmpty(0).Max() + 1).ToString()
        }));
        Knopf("Ändern", () => { if (Tabelle.SelectedItem is Zeile z) Bearbeiten(z.L); });
        SchliessenKnopf();
        Tabelle.MouseDoubleClick += (_, _) => { if (Tabelle.SelectedItem is Zeile z) Bearbeiten(z.L); };
    }

    private void Bearbeiten(Lieferant l)
    {
        // The field order fixes the indexes w[0] to w[10] used when saving.
        var w = Hilfen.Formular(this, "Lieferant", new[]
        {
            ("Nummer", l.Nummer),
            ("Name", l.Name),
            ("Straße", l.Strasse ?? ""),
            ("PLZ", l.Plz ?? ""),
            ("Ort", l.Ort ?? ""),
            ("Telefon", l.Telefon ?? ""),
            ("E-Mail", l.Email ?? ""),
            ("Ansprechpartner", l.Ansprechpartner ?? ""),
            ("Unsere Kundennr.", l.UnsereKundennummer ?? ""),
            ("Bemerkung", l.Bemerkung ?? ""),
            ("Aktiv (ja/nein)", l.Aktiv ? "ja" : "nein"),
        });
        if (w is null) return;
        Hilfen.Versuchen(this, () =>
        {
            K.Stamm.LieferantSpeichern(new Lieferant
            {
                Nummer = w[0], Name = w[1],
                Strasse = LeerAlsNull(w[2]), Plz = LeerAlsNull(w[3]), Ort = LeerAlsNull(w[4]),
                Telefon = LeerAlsNull(w[5]), Email = LeerAlsNull(w[6]), Ansprechpartner = LeerAlsNull(w[7]),
                UnsereKundennummer = LeerAlsNull(w[8]), Bemerkung = LeerAlsNull(w[9]),
                Aktiv = !w[10].StartsWith("n", StringComparison.OrdinalIgnoreCase),
            }, K.Angemeldet);
            Laden();
        });
    }

    protected override void Laden()
    {
        Tabelle.ItemsSource = K.Stamm.Lieferanten()
            .Where(l => AlleZeigen.IsChecked == true || l.Aktiv)
            .Select(l => new Zeile(l)).ToList();
    }

    /// <summary>
    /// Only a string of length zero becomes null; spaces are kept.
    /// </summary>
    internal static string? LeerAlsNull(string s) => s.Length == 0 ? null : s;
}

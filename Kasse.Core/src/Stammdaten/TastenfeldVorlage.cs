/*
 * Builds a keypad layout from product groups and articles. Only active articles count, and only
 * groups holding at least one of them get keys. Each group's articles fill consecutive pages in
 * the chosen sort order. In two-level mode the groups form the top level; in three-level mode main
 * groups jump to group pages, which jump on to the article pages. The top level goes either onto
 * the first keypad pages or into the separate group key list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Erzeugt aus den Warengruppen (Art. 25.8.22/25.8.6) und Artikeln (Kap. 27)
/// ein Tastenfeld im Sinne der virtuellen Ebenen (Art. 25.8.7): die Warengruppen
/// bilden die obere Ebene, ihre Artikel liegen auf den darunter angelegten Seiten.
/// </summary>
public static class TastenfeldVorlage
{
    /// <summary>
    /// Article numbers are left-padded with zeros to 20 characters so numeric numbers sort by
    /// value, e.g. "9" before "10". Price order breaks ties by name, and any other setting sorts by
    /// name, ignoring case under the current culture.
    /// </summary>
    internal static IEnumerable<ArtikelStamm> Sortiert(IEnumerable<ArtikelStamm> artikel, Sortierung s) => s switch
    {
        Sortierung.Artikelnummer => artikel.OrderBy(a => a.Nummer.PadLeft(20, '0'), StringComparer.Ordinal),
        Sortierung.Preis => artikel.OrderBy(a => a.VkBruttoCent).ThenBy(a => a.Bezeichnung, StringComparer.CurrentCultureIgnoreCase),
        _ => artikel.OrderBy(a => a.Bezeichnung, StringComparer.CurrentCultureIgnoreCase),
    };

    /// <summary>
    /// Zweistufiges Tastenfeld: die Warengruppen bilden die obere Ebene,
    /// ihre Artikel liegen nach Bezeichnung sortiert auf den Seiten darunter.
    /// </summary>
    public static Tastenfeld AusWarengruppen(IEnumerable<Warengruppe> gruppen,
        IReadOnlyList<ArtikelStamm> artikel, TastenfeldParameter? parameter = null)
        => Erzeugen(Array.Empty<Hauptwarengruppe>(), gruppen, artikel,
            new AutoBelegung(false, false, Sortierung.Bezeichnung, false, false), parameter);

    /// <summary>Erzeugt das datenbasierte Tastenfeld aus den Stammdaten (Art. 25.8.7).</summary>
    public static Tastenfeld Erzeugen(IEnumerable<Hauptwarengruppe> hauptgruppen,
        IEnumerable<Warengruppe> gruppen, IReadOnlyList<ArtikelStamm> artikel,
        AutoBelegung o, TastenfeldParameter? parameter = null)
    {
        // Without explicit parameters a fixed default set is used.
        var t = new Tastenfeld
        {
            Parameter = parameter ?? new TastenfeldParameter(7, 5, 14, 99, 1, 5, 16),
        };
        var aktiv = artikel.Where(a => a.Aktiv).ToList();
        // Warengruppen, die mindestens einen aktiven Artikel enthalten (Art. 25.8.21.2)
        var mitArtikeln = gruppen.Where(g => aktiv.Any(a => a.WarengruppeNr == g.Nr))
            .OrderBy(g => g.Nr).ToList();
        // Page 1 stays empty when Seite1Freihalten is set, so content begins on page 2.
        int p0 = o.Seite1Freihalten ? 2 : 1;
        int tastenJeSeite = t.TastenJeSeite;
        // Pages needed for n entries, rounded up and at least one; e.g. 36 entries at 35 keys per
        // page need 2 pages, and 0 entries still take 1.
        Func<int, int> belegteSeiten = anzahlEintraege =>
            Math.Max(1, (anzahlEintraege + tastenJeSeite - 1) / tastenJeSeite);
        // Group number to first article page. The jump keys read from this map, so every
        // ArtikelSeiten call must run before they are built.
        var startSeiteArtikel = new Dictionary<int, int>();

        // Lays out one group's articles from page seite onward and advances seite past the last
        // page used, so the next group starts right after it. Keys take the group colour, or the
        // automatic picture marker when AutomatischesBild is set; pages beyond MaxSeiten are not
        // filled.
        void ArtikelSeiten(Warengruppe g, ref int seite)
        {
            var filter = Sortiert(aktiv.Where(a => a.WarengruppeNr == g.Nr), o.Sortierung).ToList();
            startSeiteArtikel[g.Nr] = seite;
            for (int i = 0; i < filter.Count; i += t.TastenJeSeite)
            {
                if (seite > t.Parameter.MaxSeiten) break;
                var chunk = filter.Skip(i).Take(t.TastenJeSeite).ToList();
                for (int j = 0; j < chunk.Count; j++)
                    t.Setzen(new Taste(seite, j, chunk[j].Nummer, null,
                        chunk[j].Bezeichnung, g.TastenFarbe, null,
                        o.AutomatischesBild ? Taste.BildAuto : chunk[j].Bild));
                seite++;
            }
        }

        // On the keypad, entries fill pages from ab as jump keys to their target pages. Otherwise
        // they go into the group list, capped at MaxGruppenTasten, together with target page and
        // group number.
        void ObersteEbene(List<(string text, string farbe, int ziel, int? gruppenNr)> eintraege, bool
            aufTastenfeld, int ab)
        {
            if (aufTastenfeld)
            {
                for (int i = 0; i < eintraege.Count; i++)
                {
                    int seite = ab + i / t.TastenJeSeite;
                    if (seite > t.Parameter.MaxSeiten) break;
                    var e = eintraege[i];
                    t.Setzen(new Taste(seite, i % t.TastenJeSeite, null,
                        TastenBefehl.Sprung(e.ziel), e.text, e.farbe, null, null));
                }
            }
            else
            {
                for (int i = 0; i < Math.Min(eintraege.Count, TastenfeldParameter.MaxGruppenTasten); i++)
                {
                    var e = eintraege[i];
                    t.Gruppen.Add(new TastenGruppe(i, e.text, e.farbe, e.ziel, e.gruppenNr,
                        null, null));
                }
            }
        }

        if (!o.DreiStufig)
        {
            // With the top level on the keypad, its pages come first; e.g. p0 = 1 with two
            // top-level pages lets articles start on page 3.
            int p = o.ObersteEbeneAufTastenfeld ? p0 + belegteSeiten(mitArtikeln.Count) : p0;
            foreach (var g in mitArtikeln) ArtikelSeiten(g, ref p);
            // Built only after every group's pages exist, so each start-page lookup finds its
            // entry.
            var ebene = mitArtikeln.Select(g => (g.Bezeichnung, g.TastenFarbe,
                startSeiteArtikel.GetValueOrDefault(g.Nr), (int?)g.Nr)).ToList();
            ObersteEbene(ebene, o.ObersteEbeneAufTastenfeld, p0);
        }
        else
        {
            // Dreistufig: Hauptwarengruppe → Warengruppen-Seite → Artikel-Seiten
            var haupts = hauptgruppen.OrderBy(h => h.Nr)
                .Where(h => mitArtikeln.Any(g => g.HauptwarengruppeNr == h.Nr)).ToList();
            // Reserves the main-group pages the same way as the two-level case.
            int q = o.ObersteEbeneAufTastenfeld ? p0 + belegteSeiten(haupts.Count) : p0;
            var hauptSeite = new Dictionary<int, int>();
            var hauptFarbe = new Dictionary<int, string>();
            foreach (var h in haupts)
            {
                var gs = mitArtikeln.Where(g => g.HauptwarengruppeNr == h.Nr).ToList();
                // gs is never empty here, since haupts keeps only main groups owning at least one
                // group with articles.
                hauptSeite[h.Nr] = q;
                // Art. 25.8.7.5: Auto-Farbe = Farbe der ersten Warengruppe der Ebene
                hauptFarbe[h.Nr] = gs[0].TastenFarbe;
                int ziel = q;
                // The group pages are reserved before the article pages, so q moves past them
                // first.
                q += belegteSeiten(gs.Count);
                foreach (var g in gs) ArtikelSeiten(g, ref q);
                int j = 0;
                // Each group key jumps to that group's first article page. Keys beyond MaxSeiten
                // are skipped but still count in j.
                foreach (var g in gs)
                {
                    int seite = ziel + j / t.TastenJeSeite;
                    if (seite <= t.Parameter.MaxSeiten)
                        t.Setzen(new Taste(seite, j % t.TastenJeSeite, null,
                            TastenBefehl.Sprung(startSeiteArtikel.GetValueOrDefault(g.Nr)), g.Bezeichnung, g.TastenFarbe, null, null));
                    j++;
                }
            }
            // Main-level entries carry no group number.
            var hauptEbene = haupts.Select(h => (h.Bezeichnung, hauptFarbe[h.Nr],
                hauptSeite[h.Nr], (int?)null)).ToList();
            ObersteEbene(hauptEbene, o.ObersteEbeneAufTastenfeld, p0);
        }

        // The start page is the first top-level page when that level is on the keypad, otherwise
        // page 1.
        t.Parameter = t.Parameter with { Startseite = o.ObersteEbeneAufTastenfeld ? p0 : 1 };
        return t;
    }
}

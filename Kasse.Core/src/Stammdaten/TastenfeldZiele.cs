using System;
using System.Collections.Generic;
using System.Linq;

namespace Kasse.Core.Stammdaten
{
    public sealed class Tastenfeld
    {
        public TastenfeldParameter Parameter { get; set; } = new TastenfeldParameter(7, 5, 14, 99, 1, 5, 16);

        public List<TastenGruppe> Gruppen { get; init; } = new List<TastenGruppe>();

        public List<Taste> Tasten { get; init; } = new List<Taste>();

        /// <summary>Wie viele Tasten auf eine Seite passen (mit Vor/Zurück).</summary>
        public int TastenJeSeite => Parameter.Spalten * Parameter.Zeilen - 2;

        public Taste? Hole(int seite, int index) =>
            Tasten.FirstOrDefault(t => t.Seite == seite && t.Index == index);

        /// <summary>Taste setzen – ersetzt auch die, die schon dort liegt.</summary>
        public void Setzen(Taste taste)
        {
            // Seite 0 ist fest – dort liegt A–Z, sonst niemand.
            if (taste.Seite < 1 || taste.Seite > Parameter.MaxSeiten)
                throw new ArgumentOutOfRangeException(nameof(taste), "Seite außerhalb des Bereichs (Seite 0 ist fest mit A–Z belegt).");
            // Slots run from 0 to TastenJeSeite - 1. The two cells at the end of the grid are kept
            // for the previous and next page keys.
            if (taste.Index < 0 || taste.Index >= TastenJeSeite)
                throw new ArgumentOutOfRangeException(nameof(taste), "Tastenplatz außerhalb des Rasters.");

            // Removing before adding keeps at most one key per page and slot. The list itself is
            // not ordered by slot.
            Tasten.RemoveAll(t => t.Seite == taste.Seite && t.Index == taste.Index);
            Tasten.Add(taste);
        }

        public void Loeschen(int seite, int index) =>
            Tasten.RemoveAll(t => t.Seite == seite && t.Index == index);

        /// <summary>Zwei Tasten tauschen.</summary>
        public void Tauschen(int seite, int a, int b)
        {
            // Swapping a slot with itself would delete its key and then add it back twice, so it
            // returns early.
            if (a == b) return;
            if (b < 0 || b >= TastenJeSeite || a < 0 || a >= TastenJeSeite) return;
            // Both keys are read before either slot is cleared; otherwise the second lookup would
            // find nothing. If one slot is empty, the other key simply moves over.
            var t1 = Hole(seite, a);
            var t2 = Hole(seite, b);
            Loeschen(seite, a);
            Loeschen(seite, b);
            if (t1 is not null) Tasten.Add(t1 with { Index = b });
            if (t2 is not null) Tasten.Add(t2 with { Index = a });
        }

        /// <summary>
        /// Eine Taste ein Kästchen verschieben (Pfeiltasten). Bleibt im Raster –
        /// über den Rand läuft eine Taste weder in die nächste Zeile noch in die
        /// Nachbarspalte. Gibt den neuen Platz zurück, oder den alten,
        /// wenn die Bewegung gegen den Rand geht.
        /// </summary>
        public int Verschieben(int seite, int index, int dx, int dy)
        {
            int spalten = Parameter.Spalten;
            // With 7 columns, index 13 is column 6, row 1. With dx = 1 the column becomes 7, so
            // the key stays at 13 instead of wrapping into row 2.
            int spalte = index % spalten + dx;
            int zeile = index / spalten + dy;
            if (spalte < 0 || spalte >= spalten || zeile < 0 || zeile >= Parameter.Zeilen)
                return index;
            int ziel = zeile * spalten + spalte;
            // The last two cells of the bottom row belong to the previous and next keys, so no key
            // may move into them.
            if (ziel >= TastenJeSeite)
                return index;
            Tauschen(seite, index, ziel);
            return ziel;
        }

        /// <summary>Alle Tasten einer Seite einfärben.</summary>
        public void SeiteEinfaerben(int seite, string hintergrund, string schrift)
        {
            // Each entry is written back by index because `with` produces a new value. Changing a
            // copy would have no effect.
            for (int i = 0; i < Tasten.Count; i++)
                if (Tasten[i].Seite == seite)
                    Tasten[i] = Tasten[i] with { Hintergrund = hintergrund, Schrift = schrift };
        }

        public void SeiteLeeren(int seite) => Tasten.RemoveAll(t => t.Seite == seite);

        // ---------------------------------------------------------------- tasten
        // Automatische Belegung: die aktiven Artikel einer Warengruppe ab einer
        // Stelle in die Kästchen füllen. Ist die Seite voll, geht es auf der
        // nächsten weiter. Stehen dort nur Artikel derselben Gruppe, wird sie
        // neu belegt; sonst wird davor eine frische Seite eingefügt.

        /// <summary>Artikel einer Warengruppe automatisch auf Tasten legen; liefert die Zahl der belegten Tasten.</summary>
        public int AutomatischBelegen(
            int seite, int abIndex, IEnumerable<ArtikelStamm> artikel, Warengruppe gruppe,
            Sortierung sortierung = Sortierung.Bezeichnung, bool autoBild = false) =>
            AutomatischBelegenMitSeiten(seite, abIndex, artikel, gruppe, sortierung, autoBild).Belegt;

        /// <summary>Wie <see cref="AutomatischBelegen"/>, liefert aber auch die Seite, auf der es endet.</summary>
        public (int Belegt, int LetzteSeite) AutomatischBelegenMitSeiten(
            int seite, int abIndex, IEnumerable<ArtikelStamm> artikel, Warengruppe gruppe,
            Sortierung sortierung = Sortierung.Bezeichnung, bool autoBild = false)
        {
            // Only active articles of this group are placed. Keys already on the pages are not
            // used to skip articles.
            var eigene = TastenfeldVorlage.Sortiert(artikel.Where(a => a.Aktiv && a.WarengruppeNr == gruppe.Nr), sortierung).ToList();
            int index = abIndex;
            int belegt = 0;

            foreach (var a in eigene)
            {
                if (index >= TastenJeSeite)
                {
                    // This check runs only when the current page has overflowed, so an article
                    // list that fits needs no extra page.
                    if (seite + 1 > Parameter.MaxSeiten)
                        throw new InvalidOperationException(
                            $"{belegt} von {eigene.Count} Artikeln belegt. Für den Rest reichen die {Parameter.MaxSeiten} Seiten nicht (Parameter → Anzahl Seiten erhöhen).");

                    seite++;
                    // Trägt die nächste Seite nur Artikel dieser Gruppe, wird sie
                    // neu belegt; sonst rückt eine frische Seite davor.
                    var nummern = eigene.Select(x => x.Nummer).ToHashSet();
                    // All() is true on an empty page, so an empty next page is reused without
                    // inserting one. Any key without an article number, such as a jump key, forces
                    // a fresh page.
                    if (Tasten.Where(t => t.Seite == seite)
                              .All(t => t.ArtikelNr is { } n && nummern.Contains(n)))
                    {
                        SeiteLeeren(seite);
                    }
                    else
                    {
                        // Inserting a page pushes every later page up by one. The limit is
                        // therefore checked against the last page in use, not against the page
                        // being filled.
                        if (LetzteBelegteSeite + 1 > Parameter.MaxSeiten)
                            throw new InvalidOperationException(
                                $"{belegt} von {eigene.Count} Artikeln belegt. Für den Rest reichen die {Parameter.MaxSeiten} Seiten nicht (Parameter → Anzahl Seiten erhöhen).");

                        SeiteEinfuegen(seite);
                    }
                    // Filling always resumes at slot 0 on a new page, whatever abIndex was.
                    index = 0;
                }
                Setzen(new Taste(seite, index++, a.Nummer, null, a.Bezeichnung,
                                 gruppe.TastenFarbe, null, autoBild ? Taste.BildAuto : a.Bild));
                belegt++;
            }
            // If no article matched, LetzteSeite is the starting page and Belegt is 0.
            return (belegt, seite);
        }

        /// <summary>
        /// Neue Seite an der Stelle einfügen – Tasten und Gruppentasten ab dieser
        /// Seite rücken eine Seite weiter.
        /// </summary>
        public void SeiteEinfuegen(int seite)
        {
            // Pages from the given number upwards move up one, including the page itself, so the
            // new page starts out empty.
            for (int i = 0; i < Tasten.Count; i++)
                if (Tasten[i].Seite >= seite) Tasten[i] = Tasten[i] with { Seite = Tasten[i].Seite + 1 };
            for (int i = 0; i < Gruppen.Count; i++)
                if (Gruppen[i].Seite >= seite) Gruppen[i] = Gruppen[i] with { Seite = Gruppen[i].Seite + 1 };
            // Sprungtasten zeigen weiter auf dieselbe (verschobene) Seite.
            SprungzieleAnpassen(s => s >= seite ? s + 1 : s);
        }

        public void SeiteLoeschen(int seite)
        {
            // The page's keys must be removed before the shift. Otherwise keys from the following
            // page would land on this number and be deleted too.
            Tasten.RemoveAll(t => t.Seite == seite);
            for (int i = 0; i < Tasten.Count; i++)
                if (Tasten[i].Seite > seite) Tasten[i] = Tasten[i] with { Seite = Tasten[i].Seite - 1 };
            for (int i = 0; i < Gruppen.Count; i++)
                if (Gruppen[i].Seite > seite) Gruppen[i] = Gruppen[i] with { Seite = Gruppen[i].Seite - 1 };
            // Jumps to the deleted page itself are left as they are, so they now lead to the page
            // that moved into its number.
            SprungzieleAnpassen(s => s > seite ? s - 1 : s);
        }

        /// <summary>Seite verrückt – Sprungtasten auf sie (oder hinter sie) müssen mit.</summary>
        private void SprungzieleAnpassen(Func<int, int> neu)
        {
            for (int i = 0; i < Tasten.Count; i++)
            {
                // Only keys whose command reads as a page jump are rewritten; all other commands
                // stay untouched.
                var befehl = TastenBefehl.Deuten(Tasten[i].Kommando);
                if (befehl is { Art: BefehlArt.Seite })
                    Tasten[i] = Tasten[i] with { Kommando = TastenBefehl.Sprung(neu(befehl.Seite)) };
            }
        }

        /// <summary>Letzte Seite, auf der etwas steht.</summary>
        public int LetzteBelegteSeite =>
            Tasten.Count == 0 ? 1 : Tasten.Max(t => t.Seite);

        // ---------------------------------------------------------- gruppentasten
        // 16 feste Plätze für Gruppentasten.

        public TastenGruppe? Gruppe(int position) =>
            Gruppen.FirstOrDefault(g => g.Position == position);

        public void GruppeSetzen(TastenGruppe g)
        {
            int position = g.Position;
            // Valid positions are 0 to 15. This check runs before any existing group key is
            // replaced.
            if (position is < 0 or >= TastenfeldParameter.MaxGruppenTasten)
                throw new ArgumentOutOfRangeException(nameof(g), "Es gibt 16 Gruppentasten.");
            // Unlike product keys, a group key may point at page 0.
            if (g.Seite < 0 || g.Seite > Parameter.MaxSeiten)
                throw new ArgumentException("Die Sprung-Seite liegt außerhalb der eingestellten Seitenzahl.");
            if (string.IsNullOrWhiteSpace(g.Bezeichnung))
                throw new ArgumentException("Bitte eine Beschriftung eingeben.");

            // Any key already at this position is replaced, keeping positions unique.
            Gruppen.RemoveAll(x => x.Position == g.Position);
            Gruppen.Add(g);
        }

        public void GruppeLoeschen(int position) =>
            Gruppen.RemoveAll(g => g.Position == position);

        /// <summary>Gruppentaste ein Kästchen verschieben (-1 nach links, 1 nach rechts).</summary>
        public int GruppeVerschieben(int position, int richtung)
        {
            int ziel = position + richtung;
            // Moving off either end returns the old position and changes nothing.
            if (ziel is < 0 or >= TastenfeldParameter.MaxGruppenTasten) return position;
            // Both keys are fetched before deletion so the swap also works when the target is
            // empty.
            var eine = Gruppe(position);
            var andere = Gruppe(ziel);
            GruppeLoeschen(position);
            GruppeLoeschen(ziel);
            if (eine is not null) Gruppen.Add(eine with { Position = ziel });
            if (andere is not null) Gruppen.Add(andere with { Position = position });
            return ziel;
        }

        /// <summary>Die Gruppentasten nach Position geordnet.</summary>
        public IReadOnlyList<TastenGruppe> GruppenGeordnet() =>
            Gruppen.OrderBy(g => g.Position).ToList();

        /// <summary>
        /// Wohin die Gruppentaste führt.
        /// Zeigt sie auf eine belegte Seite, die keine andere Gruppentaste teilt,
        /// springt sie dorthin. Sonst geht es zur Warengruppe der Taste, sofern
        /// eine bekannt ist.
        /// </summary>
        public ReiterZiel ZielFuer(TastenGruppe g, IEnumerable<Warengruppe> warengruppen)
        {
            // bevorzugt die stabile Nummer – der Text der Taste kann sich ändern
            int? nr = g.WarengruppeNr ?? warengruppen
                .FirstOrDefault(w => string.Equals(w.Bezeichnung.Trim(), g.Bezeichnung.Trim(), StringComparison.CurrentCultureIgnoreCase))
                ?.Nr;
            // The page counts as occupied if any key at all sits on it.
            bool belegt = Tasten.Any(t => t.Seite == g.Seite);
            // Teilen sich mehrere Gruppentasten eine Seite, führt jede zu ihrer
            // Warengruppe; ebenso, wenn die Seite leer ist.
            bool reserviert = Gruppen.Any(x => x.Position != g.Position && x.Seite == g.Seite);
            // The key goes to its product group only when a group number is known and the page is
            // empty or shared with another group key. In every other case it jumps to its page.
            return nr is not null && (!belegt || reserviert)
                ? new ReiterZiel(null, nr.Value)
                : new ReiterZiel(g.Seite, null);
        }
    }

    /// <summary>Ziel einer Gruppentaste: eine Seite oder eine Warengruppe.</summary>
    public sealed record ReiterZiel(int? Seite, int? WarengruppeNr);

    /// <summary>Einstellungen für die automatische Belegung.</summary>
    public sealed record AutoBelegung(
        bool DreiStufig = false,
        bool ObersteEbeneAufTastenfeld = false,
        Sortierung Sortierung = Sortierung.Bezeichnung,
        bool Seite1Freihalten = false,
        bool AutomatischesBild = false);
}

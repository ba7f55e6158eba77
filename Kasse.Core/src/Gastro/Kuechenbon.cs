/*
 * Turns an order's positions into print lines for the kitchen printers, and also builds free-text
 * messages to the kitchen or bar. Erstellen assigns each position to a printer and reduces it to a
 * Posten. It then groups the Posten by printer in ascending printer number, optionally merges
 * identical ones and splits them by the printer's Aufteilung. Each resulting part is rendered by
 * Bon. Bon and Nachricht both wrap text through Umbrechen, at a width taken from the printer's
 * character count and font size.
 */
using System.Text;
using Kasse.Core.Beleg;
using Kasse.Core.Geld;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Gastro;

/// <summary>
/// Küchen-/Barbon: Druckzeilen für die Küchendrucker.
/// </summary>
public static class Kuechenbon
{
    /// <summary>Ein Posten auf dem Bon: eine Zeile oder mehrere gleiche, zusammengefasst.</summary>
    private sealed record Posten(bool Storno, decimal Menge, string Text, string? ArtikelNr, string? Info, long Cent, int Gruppe, int Gang);

    /// <summary>
    /// Die Bons einer Bestellung: jede Zeile geht an den Küchendrucker ihrer Warengruppe,
    /// Sonderartikel an <see cref="GastroEinstellungen.DruckerFuerSonderartikel"/>; Drucker 0 heißt
    /// kein Bon. Je Drucker wird nach seiner <see cref="Kuechendrucker.Aufteilung"/> geteilt.
    /// </summary>
    public static IReadOnlyList<KuechenbonAusdruck> Erstellen(IReadOnlyList<Position> zeilen, GastroEinstellungen einst,
        StammdatenService stamm, int? tischNr, string? kellner, DateTimeOffset zeitLokal, long nummer)
    {
        var zugeordnet = zeilen.Select(p =>
        {
            // Whenever artikel ends up null (no article number, or the special-item number), the
            // line has no warengruppe and is routed to DruckerFuerSonderartikel.
            var artikel = p.ArtikelNr is { } nr && nr != Kassiervorgang.SonderNummer ? stamm.Artikel(nr) : null;
            var gruppe = artikel is null ? null : stamm.Warengruppe(artikel.WarengruppeNr);
            var storno = p.StorniertPosNr is not null;
            // A cancellation line carries "Storno " before the text; the bon says STORNO itself.
            var text = storno && p.Text.StartsWith("Storno ", StringComparison.Ordinal) ? p.Text[7..] : p.Text;
            // Quantity and amount are made absolute, so a cancellation prints positive and is
            // marked only by the STORNO prefix. A known article whose group or group printer is
            // missing lands on printer 0.
            return (Drucker: artikel is null ? einst.DruckerFuerSonderartikel : gruppe?.Kuechendrucker ?? 0,
                Posten: new Posten(storno, Math.Abs(p.Menge), text, artikel?.Nummer, p.Kuecheninfo,
                    Math.Abs(p.BruttoCent), artikel?.WarengruppeNr ?? 0, gruppe?.Gang ?? 0));
        });
        var bons = new List<KuechenbonAusdruck>();
        // Ordering by key makes the bons come out in ascending printer number.
        foreach (var je in zugeordnet.GroupBy(z => z.Drucker, z => z.Posten).OrderBy(g => g.Key))
        {
            // Lines for a printer number that DruckerNr does not resolve are dropped without any
            // bon.
            if (einst.DruckerNr(je.Key) is not { } d) continue;
            // The merge key includes Storno, so a cancellation is never netted against an order.
            // For example, two rows of 1 x Schnitzel at 1250 cents become 2 x Schnitzel at 2500.
            // Group and course are taken from the first row.
            var posten = d.GleicheZusammenfassen
                ? je.GroupBy(x => (x.Storno, x.ArtikelNr, x.Text, x.Info))
                    .Select(g => g.First() with { Menge = g.Sum(x => x.Menge), Cent = g.Sum(x => x.Cent) }).ToList()
                : je.ToList();
            // By warengruppe, parts keep first-appearance order. By course, they are sorted so
            // that course 1 prints before 2. Grouping by index gives each Posten its own bon. Any
            // other setting yields one bon.
            IEnumerable<IGrouping<int, Posten>> teile = d.Aufteilung switch
            {
                KuechenbonAufteilung.BonJeWarengruppe => posten.GroupBy(x => x.Gruppe),
                KuechenbonAufteilung.BonJeGang => posten.GroupBy(x => x.Gang).OrderBy(g => g.Key),
                KuechenbonAufteilung.BonJeArtikel => posten.Select((x, i) => (x, i)).GroupBy(t => t.i, t => t.x),
                _ => posten.GroupBy(_ => 0),
            };
            foreach (var teil in teile)
            {
                // The course heading is only passed when splitting by course; otherwise Bon gets
                // an empty string and prints no heading.
                bons.Add(new KuechenbonAusdruck(je.Key, d.DruckerName ?? "",
                    Bon(d, einst, teil, d.Aufteilung == KuechenbonAufteilung.BonJeGang ? GangText(teil.Key) : "",
                        tischNr, kellner, zeitLokal, nummer)));
            }
        }
        return bons;
    }

    /// <summary>Ein Bon: Kopf wie bei <see cref="Nachricht"/>, dann die Posten mit ihren Küchenhinweisen.</summary>
    private static List<DruckZeile> Bon(Kuechendrucker d, GastroEinstellungen einst, IEnumerable<Posten> posten,
        string gang, int? tischNr, string? kellner, DateTimeOffset zeitLokal, long nummer)
    {
        List<DruckZeile> l = [new(DruckArt.Gross, d.Name.ToUpperInvariant())];
        if (tischNr is { } t)
        {
            // Without table names, table 0 prints as "Außer Haus".
            l.Add(new(DruckArt.Gross, einst.TischnameAufKuechenbon ? einst.Tischname(t) : t == 0 ? "Außer Haus" : $"Tisch {t}"));
        }
        // The order number is appended only when KuechenbonNummerieren is set.
        l.Add(new(DruckArt.Normal, $"{zeitLokal:dd.MM. HH:mm}  {kellner}" + (einst.KuechenbonNummerieren ? $"  Nr. {nummer}" : "")));
        l.Add(new(DruckArt.Normal, new string('-', d.Zeichen)));
        // The dash rules use the raw Zeichen value, but the text width below is clamped. Zeichen
        // 10, for instance, gives 10 dashes but wraps at 24.
        if (gang.Length > 0)
        {
            l.Add(new(DruckArt.Gross, gang));
        }
        var art = d.GrosseSchrift ? DruckArt.Gross : DruckArt.Normal;
        // For example, 42 characters in large font gives 21; 80 is clamped to 64, which gives 32
        // in large font.
        var breite = Math.Clamp(d.Zeichen, 24, 64) / (d.GrosseSchrift ? 2 : 1);
        foreach (var x in posten)
        {
            // The format 0.### drops trailing zeros, so a quantity of 2 prints as "2 x".
            var text = $"{(x.Storno ? "STORNO " : "")}{x.Menge:0.###} x "
                + (d.ArtikelNrDrucken && x.ArtikelNr is { } nr ? nr + " " : "") + x.Text;
            // With prices, the text and the amount go through LinksRechtsZeilen. Without prices,
            // only word wrapping is applied.
            var teile = d.PreisDrucken ? Belegdruck.LinksRechtsZeilen(text, x.Cent.AlsAnzeige(), breite) : Umbrechen(text, breite);
            if (x.Info is { Length: > 0 } info)
            {
                // The "   >> " prefix lets Umbrechen recognise the hint and indent its
                // continuation lines.
                teile = [.. teile, .. Umbrechen("   >> " + info, breite)];
            }
            l.AddRange(teile.Select(s => new DruckZeile(art, s)));
        }
        l.Add(new(DruckArt.Normal, new string('-', d.Zeichen)));
        return l;
    }
    /// <summary>
    /// Freie Nachricht an die Küche/Bar. Der Text steht in der gespeicherten Schriftgröße des Druckers;
    /// seine eigenen Zeilenumbrüche bleiben erhalten, zu lange Zeilen werden an der Druckbreite umbrochen.
    /// </summary>
    public static IReadOnlyList<DruckZeile> Nachricht(Kuechendrucker d, string text, int? tischNr, string kellner, DateTimeOffset zeitLokal)
    {
        var feld = d.Zeichen;
        List<DruckZeile> l =
        [
            new(DruckArt.Gross, d.Name.ToUpperInvariant()),
            new(DruckArt.Gross, "NACHRICHT"),
            new(DruckArt.Normal, $"{zeitLokal:dd.MM. HH:mm}  {kellner}" + (tischNr is { } t ? $"  Tisch {t}" : "")),
            new(DruckArt.Normal, new string('-', feld)),
        ];
        // Der Text in der gespeicherten Druckgröße: normal oder doppelt groß.
        var art = d.GrosseSchrift ? DruckArt.Gross : DruckArt.Normal;
        // Umbruch an der gewählten Zeichenbreite, je Zeile an der Breite der Druckart.
        var breite = Math.Clamp(d.Zeichen, 24, 64) / (d.GrosseSchrift ? 2 : 1);
        foreach (var zeile in text.Split('\n'))
        {
            // The CR is trimmed so that CRLF text splits cleanly. An empty line stays as one empty
            // print line, because Umbrechen returns short text unchanged.
            foreach (var teil in Umbrechen(zeile.TrimEnd('\r'), breite))
            {
                l.Add(new(art, teil));
            }
        }
        l.Add(new(DruckArt.Normal, new string('-', feld)));
        return l;
    }

    /// <summary>
    /// Zeilenumbruch an Wortgrenzen; zu lange Wörter werden hart geteilt. Folgezeilen einer
    /// Positionszeile ("Menge x Text") bzw. eines Küchenhinweises (">>") behalten deren Einrückung.
    /// </summary>
    public static IReadOnlyList<string> Umbrechen(string text, int breite)
    {
        // A minimum width of 8 keeps the indent (at most a third) and the hard splits workable.
        breite = Math.Max(8, breite);
        if (text.Length <= breite)
        {
            return [text];
        }

        var einzugZeichen = 0;
        // A " x " within the first 12 characters marks a position line. In "2 x Schnitzel…" it
        // sits at index 1, which gives an indent of 4.
        var mengeEnde = text.IndexOf(" x ", StringComparison.Ordinal);
        if (mengeEnde > 0 && mengeEnde < 12)
        {
            einzugZeichen = mengeEnde + 3;
        }
        else if (text.TrimStart().StartsWith(">>", StringComparison.Ordinal))
        {
            // For "   >> hint", ">>" is at index 3, which gives an indent of 6.
            einzugZeichen = text.IndexOf(">>", StringComparison.Ordinal) + 3;
        }
        // The indent is capped at a third of the width, so continuation lines always keep room for
        // text.
        einzugZeichen = Math.Min(einzugZeichen, breite / 3);
        var einzug = new string(' ', einzugZeichen);
        var zeilen = new List<string>();
        var aktuell = new StringBuilder();
        foreach (var wort in text.Split(' '))
        {
            var rest = wort;
            while (true)
            {
                // No space is inserted at the start of a line or directly after the indent.
                var trennung = aktuell.Length == 0 || aktuell.ToString() == einzug ? "" : " ";
                if (aktuell.Length + trennung.Length + rest.Length <= breite)
                {
                    aktuell.Append(trennung).Append(rest);
                    break;
                }

                // If the line already holds text, it is flushed and the same word is retried on a
                // fresh indented line.
                if (aktuell.Length > einzug.Length)
                {
                    zeilen.Add(aktuell.ToString().TrimEnd());
                    aktuell.Clear().Append(einzug);
                    continue;
                }

                var passt = breite - aktuell.Length - trennung.Length;
                if (passt < 4)
                {
                    zeilen.Add(aktuell.ToString().TrimEnd());
                    aktuell.Clear().Append(einzug);
                    continue;
                }

                // Here the word does not fit even on an empty line, so it is cut hard. At width
                // 10, "Rinderfiletsteak" becomes "Rinderfile", and "tsteak" continues on the next
                // line.
                zeilen.Add(aktuell + trennung + rest[..passt]);
                rest = rest[passt..];
                aktuell.Clear().Append(einzug);
            }
        }
        // A trailing line holding only the indent is not emitted.
        if (aktuell.ToString().Trim().Length > 0)
        {
            zeilen.Add(aktuell.ToString().TrimEnd());
        }
        return zeilen;
    }

    /// <summary>Bezeichnung des Gangs für den Bon; 0 = kein Gang (leer).</summary>
    public static string GangText(int gang) => gang switch
    {
        0 => "",
        1 => "Vorspeise",
        2 => "Hauptgang",
        3 => "Nachspeise",
        _ => gang + ". Gang",
    };
}

using System.Text;
using Kasse.Core.Beleg;

namespace Kasse.Core.Gastro;

/// <summary>
/// Küchen-/Barbon: Druckzeilen für die Küchendrucker.
/// </summary>
public static class Kuechenbon
{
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
            // TrimEnd('\r') drops the carriage return from CRLF line endings.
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
        // Widths below 8 are raised to 8 so that the hard split further down always has room to
        // cut.
        breite = Math.Max(8, breite);
        // An empty text also returns here, as one empty line, so an empty message line still
        // prints.
        if (text.Length <= breite)
        {
            return [text];
        }

        var einzugZeichen = 0;
        var mengeEnde = text.IndexOf(" x ", StringComparison.Ordinal);
        // A " x " only counts as a quantity prefix within the first 12 characters. For "2 x
        // Schnitzel", mengeEnde is 1, so continuation lines get an indent of 4 and line up under
        // the item text.
        if (mengeEnde > 0 && mengeEnde < 12)
        {
            einzugZeichen = mengeEnde + 3;
        }
        else if (text.TrimStart().StartsWith(">>", StringComparison.Ordinal))
        {
            einzugZeichen = text.IndexOf(">>", StringComparison.Ordinal) + 3;
        }
        // The indent is capped at a third of the width so continuation lines keep room for text.
        // At width 24 the cap is 8.
        einzugZeichen = Math.Min(einzugZeichen, breite / 3);
        var einzug = new string(' ', einzugZeichen);
        var zeilen = new List<string>();
        var aktuell = new StringBuilder();
        foreach (var wort in text.Split(' '))
        {
            var rest = wort;
            while (true)
            {
                // No space is added at the start of a line or directly after the indent.
                var trennung = aktuell.Length == 0 || aktuell.ToString() == einzug ? "" : " ";
                if (aktuell.Length + trennung.Length + rest.Length <= breite)
                {
                    aktuell.Append(trennung).Append(rest);
                    break;
                }

                // If the line already holds words, it is flushed and the same word is tried again
                // on a fresh indented line.
                if (aktuell.Length > einzug.Length)
                {
                    zeilen.Add(aktuell.ToString().TrimEnd());
                    aktuell.Clear().Append(einzug);
                    continue;
                }

                var passt = breite - aktuell.Length - trennung.Length;
                // Splitting a word that leaves fewer than 4 characters of room would print tiny
                // fragments, so a new line is started instead.
                if (passt < 4)
                {
                    zeilen.Add(aktuell.ToString().TrimEnd());
                    aktuell.Clear().Append(einzug);
                    continue;
                }

                // An overlong word is cut hard, and its remainder loops onto the next indented
                // line.
                zeilen.Add(aktuell + trennung + rest[..passt]);
                rest = rest[passt..];
                aktuell.Clear().Append(einzug);
            }
        }
        // A line holding only the indent is not printed.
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

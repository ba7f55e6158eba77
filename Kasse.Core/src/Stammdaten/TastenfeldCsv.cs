/*
 * Converts a Tastenfeld to and from semicolon-separated LAY, GRP and ART lines. Schreiben emits
 * one LAY line, then the groups in GruppenGeordnet order, then the keys sorted by page and index.
 * Lesen reads the text twice, applying only LAY lines in the first pass and groups and keys in the
 * second. It turns each bad line into a numbered hint instead of stopping, and colours pass
 * through Dezimal and Hex.
 */
using System.Text;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Tausch des Tastenfelds als Textdatei mit Semikolon-Spalten.
///
/// Seite 0 ist fest mit A–Z belegt; ART-Zeilen für sie werden beim Lesen übersprungen.
///
/// Zeilen: LAY Zeilen Spalten Startseite Seiten Gruppen Schriftgroesse GruppenSchriftgroesse ·
/// GRP Position Seite Name – Farbe Schrift – · ART Seite Platz Beschriftung Inhalt Farbe Schrift –
///
/// Farben als Zahl Rot + 256 · Grün + 65536 · Blau.
/// </summary>
public static class TastenfeldCsv
{
    public static string Schreiben(Tastenfeld t)
    {
        var p = t.Parameter;
        var s = new StringBuilder();
        s.AppendLine(string.Join(';', "LAY", p.Zeilen, p.Spalten, p.Startseite, p.MaxSeiten,
            p.GruppenSichtbar, p.Schriftgroesse, p.GruppenSchriftgroesse));
        foreach (var g in t.GruppenGeordnet())
            s.AppendLine(string.Join(';', "GRP", g.Position, g.Seite, Feld(g.Bezeichnung), "",
                Dezimal(g.Farbe), Dezimal(g.Schrift ?? "#000000"), ""));
        foreach (var a in t.Tasten.OrderBy(k => k.Seite).ThenBy(k => k.Index))
            s.AppendLine(string.Join(';', "ART", a.Seite, a.Index, Feld(a.Beschriftung),
                Feld(a.Inhalt), Dezimal(a.Hintergrund), Dezimal(a.Schrift ?? "#000000"), ""));
        return s.ToString();
    }

    /// <summary>Liest den Text; ein Inhalt, der kein Artikel ist, gilt als Kommando. Fehlerhafte Zeilen ergeben Hinweise.</summary>
    public static (Tastenfeld Feld, IReadOnlyList<string> Hinweise) Lesen(string text, Func<string, bool> istArtikel)
    {
        var feld = new Tastenfeld();
        var hinweise = new List<string>();
        var zeile = 0;
        foreach (var zeilentext in text.Replace("\r", "").Split('\n'))
        {
            zeile++;
            // LAY zuerst, damit die Maße vor den Gruppen und Tasten feststehen.
            var spalte = zeilentext.Split(';');
            // A LAY line with fewer than eight columns is ignored here and skipped later without a
            // hint; of several valid LAY lines the last one wins.
            if (spalte.Length >= 8 && spalte[0].Trim().Equals("LAY", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Columns are not taken in file order: column 2 is passed before column 1, and
                    // the group count in column 5 is clamped to 1 to 8.
                    var parameter = new TastenfeldParameter(
                        Zahl(spalte[2]), Zahl(spalte[1]), Zahl(spalte[6]), Zahl(spalte[4]), Zahl(spalte[3]), Math.Clamp(Zahl(spalte[5]), 1, 8), Zahl(spalte[7]));
                    // A failing check or a bad number in a LAY line gives a line hint and keeps
                    // the previous dimensions.
                    parameter.Pruefen();
                    feld.Parameter = parameter;
                }
                catch (Exception e) when (e is FormatException or ArgumentException)
                {
                    hinweise.Add($"Zeile {zeile}: {e.Message}");
                }
            }
        }
        zeile = 0;
        foreach (var h in text.Replace("\r", "").Split('\n'))
        {
            zeile++;
            // Also skips the empty piece left after a final newline.
            if (string.IsNullOrWhiteSpace(h)) continue;
            var s = h.Split(';');
            var art = s[0].Trim().ToUpperInvariant();
            try
            {
                if (art is "LAY" or "TYP") continue;
                // Indexes up to 6 are read; Schreiben writes eight columns per line.
                if (s.Length < 7) throw new FormatException("zu wenige Spalten");
                if (art == "GRP")
                {
                    var schrift = Hex(Zahl(s[6]));
                    // Column 4 is not read; column 1 is the position and column 2 the page.
                    feld.GruppeSetzen(new TastenGruppe(Zahl(s[1]), s[3].Trim(), Hex(Zahl(s[5])), Zahl(s[2]), null, schrift));
                }
                else if (art == "ART")
                {
                    var seite = Zahl(s[1]);
                    if (seite == 0)
                    {
                        hinweise.Add($"Zeile {zeile}: Seite 0 ist fest mit A–Z belegt und wird übersprungen.");
                        continue;
                    }
                    var inhalt = s[4].Trim();
                    // Content accepted by istArtikel becomes the article number, other non-empty
                    // content the command, and empty content leaves both null; an unknown command
                    // is still stored, only with a hint.
                    var nachArtikelnummer = inhalt.Length > 0 && istArtikel(inhalt);
                    if (!nachArtikelnummer)
                    {
                        var befehl = TastenBefehl.Deuten(inhalt);
                        if (befehl is { Art: BefehlArt.Unbekannt })
                            hinweise.Add($"Zeile {zeile}: „{inhalt}“ ist weder ein bekannter Artikel noch ein Kommando.");
                    }
                    feld.Setzen(new Taste(seite, Zahl(s[2]),
                        nachArtikelnummer ? inhalt : null, nachArtikelnummer || inhalt.Length == 0 ? null : inhalt,
                        s[3].Trim(), Hex(Zahl(s[5])), Hex(Zahl(s[6]))));
                }
                else throw new FormatException($"unbekannter Typ „{s[0]}“");
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                hinweise.Add($"Zeile {zeile}: {e.Message}");
            }
        }
        return (feld, hinweise);
    }

    /// <summary>
    /// Semicolons and line breaks would split a field into extra columns or lines on reading.
    /// </summary>
    private static string Feld(string s) => s.Replace(';', ',').Replace('\n', ' ').Replace("\r", "");

    private static int Zahl(string s)
    {
        // NumberStyles.Integer allows surrounding spaces and a leading sign, so negative values
        // pass here.
        if (!int.TryParse(s.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n))
            throw new FormatException($"„{s.Trim()}“ ist keine Zahl");
        return n;
    }

    /// <summary>#RRGGBB → Farbzahl Rot + 256 · Grün + 65536 · Blau; Ungültiges ergibt Hellgrau.</summary>
    public static int Dezimal(string farbe)
    {
        var hex = farbe.TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var wert))
            return 0xE0E0E0;
        // Example: #FF8000 gives wert 0xFF8000, rot 255, gruen 128 and blau 0, so the result is
        // 255 + 128·256 = 33023; the fallback 0xE0E0E0 has three equal bytes, so byte order does
        // not matter for it.
        var rot = (wert >> 16) & 0xFF; var gruen = (wert >> 8) & 0xFF; var blau = wert & 0xFF;
        return rot + (gruen << 8) + (blau << 16);
    }

    public static string Hex(int dezimal)
    {
        if (dezimal < 0 || dezimal > 16777215) throw new FormatException("Farbwert außerhalb 0 bis 16777215");
        // Reverses Dezimal: 33023 yields the bytes FF, 80 and 00 and thus #FF8000; out-of-range
        // values throw FormatException, which Lesen turns into a line hint.
        return $"#{dezimal & 0xFF:X2}{(dezimal >> 8) & 0xFF:X2}{(dezimal >> 16) & 0xFF:X2}";
    }
}

/*
 * Maps CSV header names to import fields and turns each data row into an article master record,
 * which is created or updated through the StammdatenService. SpaltenErmitteln returns a 1-based
 * column map of the same shape that Importieren reads from def.Spalten. Importieren splits the
 * text into lines, takes or detects the separator, splits each row with Teilen and parses amounts,
 * tax rates and flags with the private helpers. Parse errors in a row are collected per row, and
 * the import carries on with the next row.
 */
using System.Globalization;
using Kasse.Core.Geld;

namespace Kasse.Core.Stammdaten;

/// <summary>Erkennt die CSV-Spalten (einschließlich Wortlautliste) und importiert sie.</summary>
public static class CsvImport
{
    /// <summary>
    /// German culture used to parse the integer fields Warengruppe and Mindestalter.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Liest die Kopfzeile und ordnet die Spalten zu, soweit sie erkennbar sind (Basis 1).</summary>
    public static Dictionary<ImportFeld, int> SpaltenErmitteln(string kopfzeile, char trenner)
    {
        // Normalising keeps only lowercased letters and digits, so "Art.-Nr." becomes "artnr" and
        // matches the word lists below.
        List<string> namen = Teilen(kopfzeile, trenner)
            .Select(Normalisieren).ToList();
        // Wortlautliste in Geschäftssprache: typische Überschriften.
        Dictionary<ImportFeld, string[]> woerter = new()
        {
            [ImportFeld.Artikelnummer] = ["artikelnummer", "artnr", "artikelnr", "nummer"],
            [ImportFeld.Bezeichnung] = ["bezeichnung", "artikelbezeichnung", "name", "artikel"],
            [ImportFeld.Warengruppe] = ["warengruppe", "artikelgruppe", "gruppe"],
            [ImportFeld.MwSt] = ["mwst", "ust", "steuer", "steuersatz"],
            [ImportFeld.EkNetto] = ["ek", "ekpreis", "eknetto", "einkaufspreis"],
            [ImportFeld.VkBrutto] = ["vk", "vkpreis", "vkbrutto", "verkaufspreis", "preis"],
            [ImportFeld.Ean1] = ["ean", "ean1", "barcode", "gtin"],
            [ImportFeld.Einheit] = ["einheit"],
            [ImportFeld.Pfandbetrag] = ["pfand", "pfandbetrag"],
        };
        Dictionary<ImportFeld, int> ergebnis = new();
        foreach ((ImportFeld feld, string[] worte) in woerter)
        {
            // The first header whose normalised name is in the field's list wins, e.g. headers
            // "Nr;Art.-Nr." give Artikelnummer column 2 because "nr" is not listed; fields without
            // a list entry, such as Ean2 or Basismenge, are never detected here.
            int index = namen.FindIndex(n => worte.Contains(n));
            if (index >= 0)
            {
                ergebnis[feld] = index + 1;   // Spalten beginnen bei 1.
            }
        }

        return ergebnis;
    }

    public static ImportErgebnis Importieren(
        string inhalt, ImportDefinition def, StammdatenService stamm,
        Bediener von, Steuer.Steuertabelle steuern, DateTimeOffset jetzt)
    {
        // CRLF is reduced to LF and empty lines are dropped, so reported row numbers count only
        // non-empty lines, header included.
        List<string> zeilen = inhalt.Replace("\r\n", "\n").Split('\n')
            .Where(z => z.Length > 0).ToList();
        if (zeilen.Count == 0)
        {
            return new ImportErgebnis(0, 0, Array.Empty<ImportFehler>());
        }

        // Without a configured separator it is detected from the first line, whether or not that
        // line is a header.
        char trenner = def.Trennzeichen ?? TrennzeichenErkennen(zeilen[0]);
        int neu = 0, geaendert = 0;
        List<ImportFehler> fehler = new();
        int start = def.KopfzeileUeberspringen ? 1 : 0;

        for (int i = start; i < zeilen.Count; i++)
        {
            List<string> felder = Teilen(zeilen[i], trenner);
            // Liest den (1-basierten) Wert der Spalte; die Spalten sind veränderbar.
            string? Wert(ImportFeld f)
            {
                // A missing mapping, a column beyond this row's field count or a blank value all
                // yield null, which the assignments below read as "keep the existing value".
                if (!def.Spalten.TryGetValue(f, out int spalte) || spalte < 1 || spalte > felder.Count)
                {
                    return null;
                }

                string wert = felder[spalte - 1].Trim();
                return wert.Length == 0 ? null : wert;
            }

            try
            {
                // A row without an article number raises FormatException and is recorded as an
                // error for that row.
                string nummer = Wert(ImportFeld.Artikelnummer) ?? throw new FormatException("Artikelnummer fehlt.");
                ArtikelStamm? bestehend = stamm.Artikel(nummer);
                // An unknown number starts from a fresh record that carries only the number;
                // bestehend stays null, so the row is counted as new.
                ArtikelStamm basis = bestehend ?? new ArtikelStamm { Nummer = nummer };

                // Ean1 to Ean3 values that are present are collected in that order; if at least
                // one exists, they replace the whole existing barcode list.
                List<string> barcodes = new[] { ImportFeld.Ean1, ImportFeld.Ean2, ImportFeld.Ean3 }
                    .Select(Wert).OfType<string>().ToList();

                // Every field the row does not supply keeps its value from basis, while Aktiv is
                // set to true on each imported row, including articles that were inactive.
                ArtikelStamm neuerStamm = basis with
                {
                    Nummer2 = Wert(ImportFeld.Artikelnummer2) ?? basis.Nummer2,
                    Bezeichnung = Wert(ImportFeld.Bezeichnung) ?? basis.Bezeichnung,
                    Bezeichnung2 = Wert(ImportFeld.Bezeichnung2) ?? basis.Bezeichnung2,
                    WarengruppeNr = Wert(ImportFeld.Warengruppe) is { } wg
                        ? int.Parse(wg, De) : basis.WarengruppeNr,
                    Steuerkategorie = Wert(ImportFeld.MwSt) is { } mwst
                        ? Kategorie(mwst, steuern, jetzt) : basis.Steuerkategorie,
                    EkNettoCent = Wert(ImportFeld.EkNetto) is { } ek ? Cent(ek) : basis.EkNettoCent,
                    VkBruttoCent = Wert(ImportFeld.VkBrutto) is { } vk ? Cent(vk) : basis.VkBruttoCent,
                    Einheit = Wert(ImportFeld.Einheit) ?? basis.Einheit,
                    Basismenge = Wert(ImportFeld.Basismenge) is { } bm
                        ? decimal.Parse(MitDezimalpunkt(bm), NumberStyles.Number, CultureInfo.InvariantCulture)
                        : basis.Basismenge,
                    EinheitBasismenge = Wert(ImportFeld.EinheitBasismenge) ?? basis.EinheitBasismenge,
                    PfandCent = Wert(ImportFeld.Pfandbetrag) is { } pf ? Cent(pf) : basis.PfandCent,
                    Barcodes = barcodes.Count > 0 ? barcodes : basis.Barcodes,
                    Rabattfaehig = Wert(ImportFeld.Rabattfaehig) is { } rb ? JaNein(rb) : basis.Rabattfaehig,
                    PreiseingabeAnKasse = Wert(ImportFeld.PreiseingabeAnKasse) is { } pe
                        ? JaNein(pe) : basis.PreiseingabeAnKasse,
                    Mindestalter = Wert(ImportFeld.Mindestalter) is { } ma ? int.Parse(ma, De) : basis.Mindestalter,
                    LieferantNr = Wert(ImportFeld.LieferantNr) ?? basis.LieferantNr,
                    LieferantenArtikelNr = Wert(ImportFeld.LieferantenArtikelNr) ?? basis.LieferantenArtikelNr,
                    Bild = Wert(ImportFeld.Bilddatei) ?? basis.Bild,
                    Aktiv = true,
                };
                // Counters change only after the save returns, so a save that throws is not
                // counted as new or changed.
                stamm.ArtikelSpeichern(neuerStamm, von);
                if (bestehend is null)
                {
                    neu++;
                }
                else
                {
                    geaendert++;
                }
            }
            catch (Exception exc) when (exc is FormatException or ArgumentException or OverflowException)
            {
                // Only format, argument and overflow errors are caught, and the loop continues
                // with the next row; any other exception ends the import. i + 1 is the 1-based
                // position in the filtered line list.
                fehler.Add(new ImportFehler(i + 1, exc.Message));
            }
        }

        return new ImportErgebnis(neu, geaendert, fehler);
    }

    /// <summary>Beträge in Deutschland: „1,99“ oder „1.99“.</summary>
    public static long Cent(string text)
    {
        // "€" and "EUR" in any case are removed first, e.g. "1.234,50 €" becomes "1.234,50", then
        // "1234.50", and 123450.00 is passed to Betrag.Runden.
        string s = text.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase).Trim();
        s = MitDezimalpunkt(s);

        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal wert))
        {
            throw new FormatException($"„{text}“ ist kein gültiger Betrag.");
        }

        return Betrag.Runden(wert * 100m);
    }

    /// <summary>Tausenderpunkte entfernen, Komma → Punkt – nur, wenn ein Komma vorkommt.</summary>
    private static string MitDezimalpunkt(string s) => s.Contains(',') ? s.Replace(".", "").Replace(',', '.') : s;

    /// <summary>
    /// Parses a percentage such as "19 %" or "7,0"; 19 becomes 1900 before Betrag.Runden. Returns
    /// the category of the first rate that is valid at jetzt with exactly those basis points, and
    /// no match throws FormatException, which Importieren records as a row error.
    /// </summary>
    private static Steuer.Steuerkategorie Kategorie(string text, Steuer.Steuertabelle steuern, DateTimeOffset jetzt)
    {
        decimal satz = decimal.Parse(text.Replace("%", "").Trim().Replace(',', '.'), CultureInfo.InvariantCulture);
        long bp = Betrag.Runden(satz * 100m);
        return (steuern.Saetze.FirstOrDefault(s => s.GiltAm(jetzt) && s.SatzBasispunkte == bp)
            ?? throw new FormatException($"Steuersatz {text} ist nicht hinterlegt."))
            .Kategorie;
    }

    /// <summary>
    /// Any text not in the yes-list, including "nein" or unknown words, yields false instead of an
    /// error.
    /// </summary>
    private static bool JaNein(string t) => t.Trim().ToLowerInvariant() is "ja" or "true" or "wahr"
        or "yes" or "1" or "j" or "x" or "y";

    private static string Normalisieren(string s) =>
        new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Teilt eine Zeile am Trennzeichen – auch in Anführungszeichen.</summary>
    public static List<string> Teilen(string zeile, char trenner)
    {
        List<string> felder = new();
        System.Text.StringBuilder feld = new();
        bool imZitat = false;

        // Example: a;"b;c";"d""e" splits into a, b;c and d"e, because separators inside quotes are
        // kept and a doubled quote inside quotes yields one quote character.
        for (int i = 0; i < zeile.Length; i++)
        {
            char c = zeile[i];
            if (c == '"')
            {
                if (imZitat && i + 1 < zeile.Length && zeile[i + 1] == '"')
                {
                    feld.Append('"');
                    i++;
                }
                else
                {
                    imZitat = !imZitat;
                }
            }
            else if (c == trenner && !imZitat)
            {
                felder.Add(feld.ToString());
                feld.Clear();
            }
            else
            {
                feld.Append(c);
            }
        }

        // The last field is added after the loop, so a trailing separator yields a trailing empty
        // field and an empty line yields one empty field.
        felder.Add(feld.ToString());
        return felder;
    }

    /// <summary>
    /// Picks the candidate that occurs most often in the line; OrderByDescending is stable, so
    /// ties, including a line with none of them, go to the earlier array entry, ';' first.
    /// </summary>
    public static char TrennzeichenErkennen(string ersteZeile) =>
        new[] { ';', '\t', ',', '|' }
            .OrderByDescending(c => ersteZeile.Count(x => x == c))
            .First();
}

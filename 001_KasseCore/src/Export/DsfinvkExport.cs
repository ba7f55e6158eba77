using System.Globalization;
using System.Text;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Export;

/// <summary>
/// DSFinV-K 2.3. Tabellen als CSV mit Trennzeichen <c>;</c> und Dezimalzahlen
/// mit Komma, beschrieben durch eine index.xml.
/// </summary>
public static class DsfinvkExport
{
    public const string TaxonomieVersion = "2.3";

    /// <summary>Schreibt die Dateien des Datenpakets als ZIP in den Zielstrom.</summary>
    public static void AlsZip(
        IReadOnlyDictionary<string, string> dateien,
        Stream ziel)
    {
        // leaveOpen keeps the caller's stream usable; disposing the archive at the end of the
        // method writes the central directory.
        using var zip = new System.IO.Compression.ZipArchive(
            ziel, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true);
        // Stabile Reihenfolge, sonst ändert sich der Hash bei gleichem Inhalt.
        foreach (var (name, inhalt) in dateien.OrderBy(d => d.Key))
        {
            var eintrag = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            using var f = eintrag.Open();
            // UTF-8 without a byte order mark, as index.xml declares UTF8 and a BOM would become
            // part of the first header field.
            var bytes = new UTF8Encoding(false).GetBytes(inhalt);
            f.Write(bytes);
        }
    }

    #region Zahlen/Zeit

    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Beträge: Dezimalpunkt kommt über die Beschreibung, hier das Komma.</summary>
    static Zahl Euro(long cent) => new Zahl((cent / 100m).ToString("0.00", De));
    /// <summary>
    /// Quantities always have three decimals, matching Accuracy 3 in Datentyp, e.g. 1.5m becomes
    /// "1,500".
    /// </summary>
    static Zahl Menge(decimal m) => new Zahl(m.ToString("0.000", De));

    /// <summary>
    /// Converted to the given zone and written without an offset, so the result is local time of
    /// that zone.
    /// </summary>
    static string Zeit(DateTimeOffset t, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(t, zone)
            .ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    #endregion

    /// <summary>
    /// Uses the rate matching the position's SteuersatzId first, then the first rate of the same
    /// category, and 5 if neither exists.
    /// </summary>
    static int Schluessel(Steuertabelle steuern, Position p)
        => steuern.Saetze.FirstOrDefault(s => s.Id == p.SteuersatzId)?.DsfinvkSchluessel
           ?? steuern.Saetze.FirstOrDefault(s => s.Kategorie == p.Steuerkategorie)
                  ?.DsfinvkSchluessel ?? 5;

    #region Tabellen

    sealed class Tabelle
    {
        readonly List<object[]> _zeilen = new();
        public string[] Felder { get; }
        public Tabelle(string[] felder) => Felder = felder;
        public int Anzahl => _zeilen.Count;
        public void Add(object[] werte)
        {
            // Rejects a row whose value count differs from the columns, so every CSV line has as
            // many fields as its header.
            if (werte.Length != Felder.Length)
                throw new InvalidOperationException(
                    $"DSFinV-K: {werte.Length} Werte für {Felder.Length} Felder.");
            _zeilen.Add(werte);
        }

        public string Text()
        {
            var sb = new StringBuilder();
            sb.Append(string.Join(';', Felder)).Append("\r\n");
            foreach (var z in _zeilen)
                sb.Append(string.Join(';', z.Select(Feld))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Strings are always quoted with doubled inner quotes, so ';' or line breaks inside text
        /// stay in one field.
        /// </summary>
        static string Feld(object? w) => w switch
        {
            null => "",
            string s => "\"" + s.Replace("\"", "\"\"") + "\"",
            // Zahlen sind fertig formatiert (Komma, feste Stellen).
            Zahl z => z.Text,
            _ => Convert.ToString(w, CultureInfo.InvariantCulture) ?? ""
        };
    }

    // --------------------------------------------------------------- die Sichten

    sealed record Zahl(string Text);

    public sealed record Kassendaten(
        string Seriennummer, string Marke, string Modell,
        string SoftwareMarke, string SoftwareVersion, string Land = "DEU");

    public sealed record TseDaten(
        string Seriennummer, string SignaturAlgorithmus, string Zeitformat,
        string OeffentlicherSchluessel, string Zertifikat);

    // --------------------------------------------------------------- Werte

    static string BonTyp(Vorgang v)
        => v.Training ? "AVTraining"
          : v.Status == VorgangStatus.Abgebrochen && v.Belegtyp == Belegtyp.Beleg
            ? "AVBelegabbruch"
            : v.Belegtyp.ToString();

    static string ZahlartTyp(Zahlart z) => z switch
    {
        Zahlart.Bar => "Bar",
        Zahlart.ECKarte => "ECKarte",
        Zahlart.Kreditkarte => "Kreditkarte",
        Zahlart.ElZahlungsdienstleister => "ElZahlungsdienstleister",
        Zahlart.GuthabenKarte => "GuthabenKarte",
        Zahlart.Keine => "Keine",
        _ => "Unbar"
    };

    static (string plz, string ort) PlzOrt(string s)
    {
        s = s.Trim();
        var i = s.IndexOf(' ');
        // Splits "12345 Berlin" into postal code and city only if everything before the first
        // space is digits; otherwise the whole text is the city and the code is empty.
        if (i > 0 && s[..i].All(char.IsDigit))
            return (s[..i], s[(i + 1)..].Trim());
        return ("", s);
    }

    #endregion

    #region Datentypen laut Beschreibungsdatei

    static readonly HashSet<string> Ganzzahlen = new()
    {
        "Z_NR", "BON_NR", "BON_STORNO", "P_STORNO", "INHAUS",
        "TSE_ID", "TSE_TANR", "TSE_TA_SIGZ", "UST_SCHLUESSEL",
        "ZI_UST_SCHLUESSEL", "Z_START_ID", "Z_ENDE_ID",
        "KEINE_UST_ZUORDNUNG", "REF_Z_NR"
    };

    static string Datentyp(string feld)
    {
        // Checked before the suffix rules, so integer fields never get two decimals.
        if (Ganzzahlen.Contains(feld)) return "<Numeric/>";
        if (feld == "MENGE" || feld == "FAKTOR" || feld == "ZI_MENGE" ||
            feld == "ZI_FAKTOR") return "<Numeric><Accuracy>3</Accuracy></Numeric>";
        if (feld == "UST_SATZ" || feld == "STK_BR" || feld.EndsWith("_BRUTTO") ||
            feld.EndsWith("_NETTO") || feld.EndsWith("_UST") ||
            feld.Contains("BETRAG") || feld.StartsWith("Z_SE_"))
            return "<Numeric><Accuracy>2</Accuracy></Numeric>";
        return "<AlphaNumeric/>";
    }

    #endregion

    #region index.xml

    static string IndexXml(Dictionary<string, Tabelle> t)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n");
        sb.Append("<!DOCTYPE DataSet SYSTEM \"gdpdu-01-09-2004.dtd\">\r\n");
        sb.Append("<DataSet>\r\n  <Version>1.0</Version>\r\n");
        sb.Append("  <DataSupplier><Name>Dalvorio</Name><Location>Deutschland</Location>")
          .Append("<Comment>DSFinV-K ").Append(TaxonomieVersion).Append("</Comment></DataSupplier>\r\n");
        sb.Append("  <Media>\r\n    <Name>DSFinV-K</Name>\r\n");
        foreach (var (name, d) in t.OrderBy(x => x.Key))
        {
            sb.Append("    <Table>\r\n      <URL>").Append(name).Append("</URL>\r\n      <Name>");
            var basis = name;
            // Cuts the last four characters of the file name, so every table name must end in a
            // four-character extension such as ".csv"; a shorter name throws.
            sb.Append(basis[..^4]).Append("</Name>\r\n");
            sb.Append("      <UTF8/>\r\n      <DecimalSymbol>,</DecimalSymbol>\r\n")
              .Append("      <DigitGroupingSymbol>.</DigitGroupingSymbol>\r\n")
              .Append("      <Range><From>2</From></Range>\r\n");
            sb.Append("      <VariableLength>\r\n        <ColumnDelimiter>;</ColumnDelimiter>\r\n")
              .Append("        <RecordDelimiter>&#13;&#10;</RecordDelimiter>\r\n")
              .Append("        <TextEncapsulator>\"</TextEncapsulator>\r\n");
            // Only a leading run of Z_KASSE_ID, Z_ERSTELLUNG and Z_NR becomes the primary key;
            // TakeWhile stops at the first other field, so a table starting with any other column
            // has no key, and a key field placed after it counts as an ordinary column.
            var primaer = d.Felder.TakeWhile(f =>
                f == "Z_KASSE_ID" || f == "Z_ERSTELLUNG" || f == "Z_NR").Count();
            for (var i = 0; i < d.Felder.Length; i++)
            {
                var f = d.Felder[i];
                var kind = i < primaer ? "VariablePrimaryKey" : "VariableColumn";
                sb.Append("        <").Append(kind).Append("><Name>").Append(f)
                  .Append("</Name>").Append(Datentyp(f))
                  .Append("</").Append(kind).Append(">\r\n");
            }
            sb.Append("      </VariableLength>\r\n    </Table>\r\n");
        }
        sb.Append("  </Media>\r\n</DataSet>\r\n");
        return sb.ToString();
    }
    #endregion
}

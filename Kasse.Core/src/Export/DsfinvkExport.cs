/*
 * Builds a DSFinV-K data package from Z closings and their receipts. Erzeugen fills named
 * in-memory tables row by row, and each row starts with the closing's serial number, local end
 * time and Z number. It then renders every table as semicolon-separated text and adds an index.xml
 * that describes each column and its type. Euro, Menge and Zeit format every amount, quantity and
 * timestamp, so the CSV text and the index agree on the decimal comma and the local time zone.
 * AlsZip packs the resulting name-to-content map into a ZIP.
 */
using System.Globalization;
using System.Text;
using Kasse.Core.Abschluss;
using Kasse.Core.Beleg;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Export;

/// <summary>
/// DSFinV-K 2.3. Tabellen als CSV mit Trennzeichen <c>;</c> und Dezimalzahlen
/// mit Komma, beschrieben durch eine index.xml.
/// </summary>
public static class DsfinvkExport
{
    /// <summary>
    /// Written into every cashpointclosing row and into the supplier comment of index.xml.
    /// </summary>
    public const string TaxonomieVersion = "2.3";

    /// <summary>Schreibt die Dateien des Datenpakets als ZIP in den Zielstrom.</summary>
    public static void AlsZip(
        IReadOnlyDictionary<string, string> dateien,
        Stream ziel)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed, and that
        // disposal at method end writes the ZIP directory, so the stream holds a complete archive
        // only after this method returns.
        using var zip = new System.IO.Compression.ZipArchive(
            ziel, System.IO.Compression.ZipArchiveMode.Create, leaveOpen: true);
        // Stabile Reihenfolge, sonst ändert sich der Hash bei gleichem Inhalt.
        foreach (var (name, inhalt) in dateien.OrderBy(d => d.Key))
        {
            var eintrag = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal);
            using var f = eintrag.Open();
            // The content is encoded as UTF-8 without a byte-order mark, matching the UTF8 element
            // that index.xml declares for every table.
            var bytes = new UTF8Encoding(false).GetBytes(inhalt);
            f.Write(bytes);
        }
    }

    #region Tabellen zusammenstellen

    /// <summary>
    /// Baut aus Z-Abschlüssen und ihren Belegen alle Tabellen samt index.xml (Dateiname → Inhalt).
    /// <paramref name="laden"/> und <paramref name="nachBonNr"/> finden die Belege, auf die ein
    /// Nachstorno oder eine Rückgabe verweist.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Erzeugen(
        IReadOnlyList<(Kassenbericht Abschluss, IReadOnlyList<Vorgang> Belege)> abschluesse,
        Unternehmer firma, Kassendaten kasse, Steuertabelle steuern, TimeZoneInfo zone, TseDaten? tse,
        Func<string, Kunde?> kunde, Func<Guid, Vorgang?> laden, Func<long, Vorgang?> nachBonNr)
    {
        // The Z number is part of every row's key, so an empty list or any closing without one is
        // rejected before any table is built.
        if (abschluesse.Count == 0 || abschluesse.Any(a => a.Abschluss.ZNr is null))
            throw new ArgumentException("DSFinV-K: Es braucht mindestens einen Z-Abschluss, und nur Z-Abschlüsse.");
        // t maps file name to table. The local function T creates and registers a table in one
        // step, so every table appears in the output and in index.xml, as a header line only when
        // it gets no rows.
        var t = new Dictionary<string, Tabelle>();
        // Jede Tabelle beginnt mit dem Schlüssel des Abschlusses.
        Tabelle T(string name, string felder)
            => t[name] = new Tabelle(("Z_KASSE_ID,Z_ERSTELLUNG,Z_NR," + felder).Split(','));
        var abschluss = T("cashpointclosing.csv", "Z_BUCHUNGSTAG,TAXONOMIE_VERSION,Z_START_ID,Z_ENDE_ID,NAME,STRASSE,PLZ,ORT,LAND,STNR,USTID,Z_SE_ZAHLUNGEN,Z_SE_BARZAHLUNGEN");
        var orte = T("location.csv", "LOC_NAME,LOC_STRASSE,LOC_PLZ,LOC_ORT,LOC_LAND,LOC_USTID");
        var kassen = T("cashregister.csv", "KASSE_BRAND,KASSE_MODELL,KASSE_SERIENNR,KASSE_SW_BRAND,KASSE_SW_VERSION,KASSE_BASISWAEH_CODE,KEINE_UST_ZUORDNUNG");
        var saetze = T("vat.csv", "UST_SCHLUESSEL,UST_SATZ,UST_BESCHR");
        var tseStamm = T("tse.csv", "TSE_ID,TSE_SERIAL,TSE_SIG_ALGO,TSE_ZEITFORMAT,TSE_PD_ENCODING,TSE_PUBLIC_KEY,TSE_ZERTIFIKAT_I,TSE_ZERTIFIKAT_II");
        var gvs = T("businesscases.csv", "GV_TYP,GV_NAME,AGENTUR_ID,UST_SCHLUESSEL,Z_UMS_BRUTTO,Z_UMS_NETTO,Z_UST");
        var zahlarten = T("payment.csv", "ZAHLART_TYP,ZAHLART_NAME,Z_ZAHLART_BETRAG");
        var bons = T("transactions.csv", "BON_ID,BON_NR,BON_TYP,BON_NAME,TERMINAL_ID,BON_STORNO,BON_START,BON_ENDE,BEDIENER_ID,BEDIENER_NAME,UMS_BRUTTO,KUNDE_NAME,KUNDE_ID,KUNDE_TYP,KUNDE_STRASSE,KUNDE_PLZ,KUNDE_ORT,KUNDE_LAND,KUNDE_USTID,BON_NOTIZ");
        var bonUst = T("transactions_vat.csv", "BON_ID,UST_SCHLUESSEL,BON_BRUTTO,BON_NETTO,BON_UST");
        var bonZahlung = T("datapayment.csv", "BON_ID,ZAHLART_TYP,ZAHLART_NAME,ZAHLWAEH_CODE,ZAHLWAEH_BETRAG,BASISWAEH_BETRAG");
        var verweise = T("references.csv", "BON_ID,POS_ZEILE,REF_TYP,REF_NAME,REF_DATUM,REF_KASSE_ID,REF_Z_NR,REF_BON_ID");
        var bonTse = T("transactions_tse.csv", "BON_ID,TSE_ID,TSE_TANR,TSE_TA_START,TSE_TA_ENDE,TSE_TA_VORGANGSART,TSE_TA_SIGZ,TSE_TA_SIG,TSE_TA_FEHLER,TSE_VORGANGSDATEN");
        var zeilen = T("lines.csv", "BON_ID,POS_ZEILE,GUTSCHEIN_NR,ARTIKELTEXT,POS_TERMINAL_ID,GV_TYP,GV_NAME,INHAUS,P_STORNO,AGENTUR_ID,ART_NR,GTIN,WARENGR_ID,WARENGR,MENGE,FAKTOR,EINHEIT,STK_BR");
        var zeilenUst = T("lines_vat.csv", "BON_ID,POS_ZEILE,UST_SCHLUESSEL,POS_BRUTTO,POS_NETTO,POS_UST");
        var zusaetze = T("subitems.csv", "BON_ID,POS_ZEILE,ZI_ART_NR,ZI_GTIN,ZI_NAME,ZI_WARENGR_ID,ZI_WARENGR,ZI_MENGE,ZI_FAKTOR,ZI_EINHEIT,ZI_UST_SCHLUESSEL,ZI_BASISPREIS_BRUTTO,ZI_BASISPREIS_NETTO,ZI_BASISPREIS_UST");

        // Z-Nummer je Beleg; ein Verweis auf einen Beleg außerhalb des Bereichs bleibt ohne.
        var zNrVon = abschluesse.SelectMany(a => a.Belege, (a, v) => (v.Id, a.Abschluss.ZNr))
            .ToDictionary(x => x.Id, x => x.ZNr);
        // The address line is split once for all closings, e.g. "12345 Musterstadt" gives
        // ("12345", "Musterstadt").
        var (plz, ort) = PlzOrt(firma.PlzOrt);
        var zert = tse?.Zertifikat ?? "";
        foreach (var (z, belege) in abschluesse)
        {
            // k holds the three key values shared by every row of this closing. Z_ERSTELLUNG is
            // the closing's end time converted to the given zone.
            object?[] k = [z.KasseSeriennummer, Zeit(z.BisUtc, zone), z.ZNr];
            // The first ten characters of the local timestamp, its yyyy-MM-dd part, give the
            // business day. Z_SE_ZAHLUNGEN sums all payment types, and Z_SE_BARZAHLUNGEN is 0 when
            // the closing has no cash entry.
            abschluss.Add([.. k, Zeit(z.BisUtc, zone)[..10], TaxonomieVersion, z.ErsteBonNr, z.LetzteBonNr,
                firma.Name, firma.Strasse, plz, ort, kasse.Land, firma.Steuernummer, firma.UstId,
                Euro(z.JeZahlart.Values.Sum()), Euro(z.JeZahlart.GetValueOrDefault(Zahlart.Bar))]);
            orte.Add([.. k, firma.Name, firma.Strasse, plz, ort, kasse.Land, firma.UstId]);
            // The base currency is fixed to EUR and KEINE_UST_ZUORDNUNG to 0 for every closing.
            kassen.Add([.. k, kasse.Marke, kasse.Modell, kasse.Seriennummer, kasse.SoftwareMarke, kasse.SoftwareVersion, "EUR", 0]);
            // Der Satz in Basispunkten durch 100 ist der Prozentsatz mit zwei Stellen, wie ein Betrag.
            foreach (var s in steuern.Saetze.Where(s => s.GiltAm(z.BisUtc)).DistinctBy(s => s.DsfinvkSchluessel))
                saetze.Add([.. k, s.DsfinvkSchluessel, Euro(s.SatzBasispunkte), s.Kennzeichen]);
            // Das Zertifikat steht in zwei Feldern zu höchstens 1000 Zeichen.
            if (tse is not null)
                tseStamm.Add([.. k, 1, tse.Seriennummer, tse.SignaturAlgorithmus, tse.Zeitformat, "UTF-8",
                    tse.OeffentlicherSchluessel, zert[..Math.Min(1000, zert.Length)], zert[Math.Min(1000, zert.Length)..]]);
            // Geschäftsvorfälle wie der Abschluss: nur echte, abgeschlossene Belege, Steuer je Beleg gerundet.
            var echt = belege.Where(v => !v.Training && v.Status == VorgangStatus.Abgeschlossen)
                .SelectMany(v => v.Positionen, (v, p) => (v, p));
            // One row goes out per business case type, tax key and rate. Ordering by the tuple key
            // keeps the row order stable across runs.
            foreach (var g in echt.GroupBy(x => (x.p.GvTyp, S: Schluessel(steuern, x.p), x.p.SatzBasispunkte)).OrderBy(g => g.Key))
            {
                // Tax is computed per receipt inside the group and then summed, so the result can
                // differ by a cent from computing it once on the group's total gross.
                long brutto = g.Sum(x => x.p.BruttoCent), ust = g.GroupBy(x => x.v).Sum(b =>
                    Steuerberechnung.SteuerAusBrutto(b.Sum(x => x.p.BruttoCent), g.Key.SatzBasispunkte));
                gvs.Add([.. k, g.Key.GvTyp.ToString(), "", "", g.Key.S, Euro(brutto), Euro(brutto - ust), Euro(ust)]);
            }
            // Payment totals come from the closing's own JeZahlart map, not from the receipts, and
            // are ordered by enum value.
            foreach (var (art, betrag) in z.JeZahlart.OrderBy(x => x.Key))
                zahlarten.Add([.. k, ZahlartTyp(art), "", Euro(betrag)]);

            // Unlike businesscases, every receipt is listed here, including training and
            // non-closed ones; BonTyp marks which is which.
            foreach (var v in belege)
            {
                // BON_ID is the receipt number, so BON_ID and BON_NR carry the same value.
                object?[] b = [.. k, v.BonNr];
                // The customer callback is only called when the receipt has a customer number.
                var c = v.KundeNr is { } nr ? kunde(nr) : null;
                // BON_STORNO is 1 whenever the receipt points to another receipt. The end time
                // falls back to the open time, and KUNDE_NAME is the first line of the customer's
                // address.
                bons.Add([.. b, v.BonNr, BonTyp(v), "", "", v.ReferenzVorgangId is null ? 0 : 1,
                    Zeit(v.EroeffnetUtc, zone), Zeit(v.AbgeschlossenUtc ?? v.EroeffnetUtc, zone), v.BedienerId, "",
                    Euro(v.SummeCent), c?.Anschrift().FirstOrDefault(), c?.Nummer, "", c?.Strasse, c?.Plz, c?.Ort, "", c?.UstId, ""]);
                // Here tax is computed once on each tax group's total for this receipt, unlike the
                // per-line values in lines_vat.
                foreach (var g in v.Positionen.GroupBy(p => (S: Schluessel(steuern, p), p.SatzBasispunkte)).OrderBy(g => g.Key))
                {
                    var brutto = g.Sum(p => p.BruttoCent);
                    var ust = Steuerberechnung.SteuerAusBrutto(brutto, g.Key.SatzBasispunkte);
                    bonUst.Add([.. b, g.Key.S, Euro(brutto), Euro(brutto - ust), Euro(ust)]);
                }
                // Payments are merged by type, name (null becomes "") and currency.
                // BASISWAEH_BETRAG is filled only for EUR and then repeats the same amount.
                foreach (var g in v.Zahlungen.GroupBy(x => (x.Zahlart, Name: x.Bezeichnung ?? "", x.Waehrung)))
                {
                    var betrag = Euro(g.Sum(x => x.BetragCent));
                    bonZahlung.Add([.. b, ZahlartTyp(g.Key.Zahlart), g.Key.Name, g.Key.Waehrung, betrag,
                        g.Key.Waehrung == "EUR" ? betrag : null]);
                }
                // A reference row is written only when the target receipt was found. A null pos
                // marks a reference from the whole receipt, and REF_Z_NR stays empty for targets
                // outside the exported closings.
                void Verweis(int? pos, Vorgang? r)
                {
                    if (r is not null)
                        verweise.Add([.. b, pos, "Transaktion", "", Zeit(r.AbgeschlossenUtc ?? r.EroeffnetUtc, zone),
                            r.KasseSeriennummer, zNrVon.GetValueOrDefault(r.Id), r.BonNr]);
                }
                // A receipt with ReferenzVorgangId, which BON_STORNO marks as a cancellation,
                // references its target receipt as a whole.
                if (v.ReferenzVorgangId is { } urId) Verweis(null, laden(urId));
                var ta = v.TseAbschluss;
                // A TSE row is written for a signed receipt or one marked as failed. The error
                // text falls back to "TSE ausgefallen" only when there is no signature, and to ""
                // for a signed receipt without error.
                if (ta is not null || v.TseAusgefallen)
                    bonTse.Add([.. b, 1, ta?.TransaktionsNummer, ta is null ? null : Zeit(ta.StartZeit, zone),
                        ta?.LogZeit is { } ende ? Zeit(ende, zone) : null, ta?.ProcessType, ta?.SignaturZaehler,
                        ta?.Signatur, v.TseFehler ?? (ta is null ? "TSE ausgefallen" : ""), ta?.ProcessData]);
                foreach (var p in v.Positionen)
                {
                    // Rückgaben tragen die Herkunft "<bonNr>/…".
                    if (p.Herkunft is { } h && h.IndexOf('/') is > 0 and var i && long.TryParse(h[..i], out var bonNr))
                        Verweis(p.PosNr, nachBonNr(bonNr));
                    // The voucher number is the article number without the voucher prefix, or
                    // empty for other articles.
                    var gutschein = p.ArtikelNr?.StartsWith(Kassiervorgang.GutscheinPrefix, StringComparison.Ordinal) == true
                        ? p.ArtikelNr[Kassiervorgang.GutscheinPrefix.Length..] : "";
                    // INHAUS is 1 unless the item is sold for taking away, P_STORNO is 1 when the
                    // line cancels another, FAKTOR is always 1 and STK_BR is the unit price.
                    zeilen.Add([.. b, p.PosNr, gutschein, p.Text, "", p.GvTyp.ToString(), "", p.AusserHaus ? 0 : 1,
                        p.StorniertPosNr is null ? 0 : 1, "", p.ArtikelNr, "", "", "", Menge(p.Menge), Menge(1), p.Einheit,
                        Euro(p.EinzelpreisCent)]);
                    // Tax per line is rounded on its own, so summed line values can differ by
                    // cents from transactions_vat.
                    var ust = Steuerberechnung.SteuerAusBrutto(p.BruttoCent, p.SatzBasispunkte);
                    zeilenUst.Add([.. b, p.PosNr, Schluessel(steuern, p), Euro(p.BruttoCent), Euro(p.BruttoCent - ust), Euro(ust)]);
                    // Pfand- und Kombianteile einer Zeile stehen zusätzlich als ihre Bestandteile.
                    foreach (var a in Kassiervorgang.Anhaenge(v, p))
                    {
                        // Sub-item tax is taken from the unit price alone, not multiplied by the
                        // quantity.
                        var aUst = Steuerberechnung.SteuerAusBrutto(a.EinzelpreisCent, a.SatzBasispunkte);
                        zusaetze.Add([.. b, p.PosNr, a.ArtikelNr, "", a.Text, "", "", Menge(a.Menge), Menge(1), a.Einheit,
                            Schluessel(steuern, a), Euro(a.EinzelpreisCent), Euro(a.EinzelpreisCent - aUst), Euro(aUst)]);
                    }
                }
            }
        }
        // index.xml is added after rendering, so it is not itself described as a table.
        var dateien = t.ToDictionary(x => x.Key, x => x.Value.Text());
        dateien["index.xml"] = IndexXml(t);
        return dateien;
    }

    #endregion

    #region Zahlen/Zeit

    /// <summary>
    /// The de-DE culture supplies the decimal comma. The "0.00" and "0.000" patterns contain no
    /// group separator, so 1234567 cents become "12345,67".
    /// </summary>
    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Beträge: Dezimalpunkt kommt über die Beschreibung, hier das Komma.</summary>
    static Zahl Euro(long cent) => new Zahl((cent / 100m).ToString("0.00", De));
    /// <summary>
    /// Quantities always have three decimals, e.g. 2.5 becomes "2,500", matching Accuracy 3 in
    /// index.xml.
    /// </summary>
    static Zahl Menge(decimal m) => new Zahl(m.ToString("0.000", De));

    /// <summary>
    /// The time is shifted into the zone and written without an offset, e.g. 22:30 UTC in a zone
    /// one hour ahead becomes "…T23:30:00".
    /// </summary>
    static string Zeit(DateTimeOffset t, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTime(t, zone)
            .ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    #endregion

    /// <summary>
    /// The key is looked up first by the position's tax rate id, then by its tax category, and
    /// falls back to 5 when neither matches.
    /// </summary>
    static int Schluessel(Steuertabelle steuern, Position p)
        => steuern.Saetze.FirstOrDefault(s => s.Id == p.SteuersatzId)?.DsfinvkSchluessel
           ?? steuern.Saetze.FirstOrDefault(s => s.Kategorie == p.Steuerkategorie)
                  ?.DsfinvkSchluessel ?? 5;

    #region Tabellen

    /// <summary>
    /// Collects rows in memory for one file and checks each row's width against the header.
    /// </summary>
    sealed class Tabelle
    {
        readonly List<object?[]> _zeilen = new();
        public string[] Felder { get; }
        public Tabelle(string[] felder) => Felder = felder;
        public int Anzahl => _zeilen.Count;
        public void Add(object?[] werte)
        {
            // Checking the width here catches any mismatch between a field list in Erzeugen and
            // the values added for it as soon as the row is added.
            if (werte.Length != Felder.Length)
                throw new InvalidOperationException(
                    $"DSFinV-K: {werte.Length} Werte für {Felder.Length} Felder.");
            _zeilen.Add(werte);
        }

        /// <summary>
        /// One header line, then one line per row. Each line ends in CRLF, which index.xml declares
        /// as the record delimiter.
        /// </summary>
        public string Text()
        {
            var sb = new StringBuilder();
            sb.Append(string.Join(';', Felder)).Append("\r\n");
            foreach (var z in _zeilen)
                sb.Append(string.Join(';', z.Select(Feld))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Strings are quoted with inner quotes doubled, e.g. a"b becomes "a""b". Null becomes an
        /// empty field, a Zahl is written as it is, and other values use invariant formatting.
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

    /// <summary>
    /// Land defaults to "DEU". The serial number here only fills KASSE_SERIENNR, while the row key
    /// uses the closing's own serial number.
    /// </summary>
    public sealed record Kassendaten(
        string Seriennummer, string Marke, string Modell,
        string SoftwareMarke, string SoftwareVersion, string Land = "DEU");

    /// <summary>
    /// Without a certificate both certificate fields stay empty.
    /// </summary>
    public sealed record TseDaten(
        string Seriennummer, string SignaturAlgorithmus, string Zeitformat,
        string OeffentlicherSchluessel, string Zertifikat = "");

    // --------------------------------------------------------------- Werte

    static string BonTyp(Vorgang v)
        => v.Training ? "AVTraining"
          : v.Status == VorgangStatus.Abgebrochen && v.Belegtyp == Belegtyp.Beleg
            ? "AVBelegabbruch"
            : v.Belegtyp.ToString();

    /// <summary>
    /// Any Zahlart not listed here is exported as "Unbar".
    /// </summary>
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

    /// <summary>
    /// The text is split only if its first word is all digits: "12345 Ort" gives ("12345", "Ort"),
    /// while "Ort" or "D-12345 Ort" go wholly into the town.
    /// </summary>
    static (string plz, string ort) PlzOrt(string s)
    {
        s = s.Trim();
        var i = s.IndexOf(' ');
        if (i > 0 && s[..i].All(char.IsDigit))
            return (s[..i], s[(i + 1)..].Trim());
        return ("", s);
    }

    #endregion

    #region Datentypen laut Beschreibungsdatei

    /// <summary>
    /// These columns are declared as whole numbers in index.xml.
    /// </summary>
    static readonly HashSet<string> Ganzzahlen = new()
    {
        "Z_NR", "BON_NR", "BON_STORNO", "P_STORNO", "INHAUS",
        "TSE_ID", "TSE_TANR", "TSE_TA_SIGZ", "UST_SCHLUESSEL",
        "ZI_UST_SCHLUESSEL", "Z_START_ID", "Z_ENDE_ID",
        "KEINE_UST_ZUORDNUNG", "REF_Z_NR"
    };

    /// <summary>
    /// The rules are checked in order, e.g. Z_UST matches the "_UST" suffix, ZAHLWAEH_BETRAG
    /// matches "BETRAG", and BON_ID falls through to alphanumeric.
    /// </summary>
    static string Datentyp(string feld)
    {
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

    /// <summary>
    /// Writes one Table element per file in name order, each with the same delimiters and encoding
    /// that Tabelle.Text and AlsZip use.
    /// </summary>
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
            // The table name is the file name without its ".csv" ending.
            sb.Append(name[..^4]).Append("</Name>\r\n");
            // Range From 2 skips the header line that Tabelle.Text writes first.
            sb.Append("      <UTF8/>\r\n      <DecimalSymbol>,</DecimalSymbol>\r\n")
              .Append("      <DigitGroupingSymbol>.</DigitGroupingSymbol>\r\n")
              .Append("      <Range><From>2</From></Range>\r\n");
            sb.Append("      <VariableLength>\r\n        <ColumnDelimiter>;</ColumnDelimiter>\r\n")
              .Append("        <RecordDelimiter>&#13;&#10;</RecordDelimiter>\r\n")
              .Append("        <TextEncapsulator>\"</TextEncapsulator>\r\n");
            // Counts the leading key columns. Every table built by T starts with all three of
            // them, so this is 3, and only those columns are marked as the primary key.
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

/*
 * Holds the master data an operator reports about cash registers and technical security devices
 * (TSE), and turns it into text for manual entry. Offen compares each start and end date against
 * ZuletztGemeldet and gives each new event a deadline one month later. Fehlend lists blank
 * required fields and empty lists. Meldebogen renders a fixed-width form and appends the Fehlend
 * result as a warning, while Csv writes one semicolon-separated row per register and per TSE. All
 * methods only read the immutable records, so they can be called in any order.
 */
using System.Text;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Datensätze für die Mitteilung an das Finanzamt – in dieser Fassung liegen sie als
/// Meldebogen und Liste (CSV) zum Übertragen in «Mein ELSTER» vor.
/// </summary>
public sealed record MeldeKasse
{
    public string Seriennummer { get; init; } = "";
    public string Art { get; init; } = "Computergestütztes Kassensystem";
    public string Hersteller { get; init; } = "Musterfirma GmbH";
    public string Modell { get; init; } = "Kassova";
    public string Software { get; init; } = "Kassova";
    public string SoftwareVersion { get; init; } = "";
    public DateOnly Angeschafft { get; init; }
    /// <summary>
    /// Null means the register is still in use; Offen and Meldebogen then skip the decommissioning
    /// data, and Csv leaves that field empty.
    /// </summary>
    public DateOnly? AusserBetrieb { get; init; }
    public string? Grund { get; init; }
}

public sealed record MeldeTse
{
    public string Seriennummer { get; init; } = "";
    public string BsiZertifizierungsId { get; init; } = "";
    public DateOnly InBetrieb { get; init; }
    public DateOnly? AusserBetrieb { get; init; }
}

public sealed record Meldedaten
{
    public string Steuernummer { get; init; } = "";
    public string BetriebsstaetteName { get; init; } = "";
    public string BetriebsstaetteStrasse { get; init; } = "";
    public string BetriebsstaettePlzOrt { get; init; } = "";
    public IReadOnlyList<MeldeKasse> Kassen { get; init; } = [];
    public IReadOnlyList<MeldeTse> Tses { get; init; } = [];
    /// <summary>
    /// Null means nothing has been reported yet, so Offen then treats every date as new.
    /// </summary>
    public DateOnly? ZuletztGemeldet { get; init; }

    /// <summary>Was seit der letzten Meldung neu hinzugekommen ist.</summary>
    public IReadOnlyList<(string Was, DateOnly Bis)> Offen()
    {
        var offen = new List<(string, DateOnly)>();
        // Only dates strictly after the last report count, so an event dated on the reporting day
        // itself is treated as already reported.
        bool Neu(DateOnly d) =>
            ZuletztGemeldet is null || d > ZuletztGemeldet.Value;

        foreach (var k in Kassen)
        {
            if (Neu(k.Angeschafft))
                offen.Add(($"Kasse {k.Seriennummer}: Anschaffung {k.Angeschafft:dd.MM.yyyy}", k.Angeschafft.AddMonths(1)));
            if (k.AusserBetrieb is { } ab && Neu(ab))
                offen.Add(($"Kasse {k.Seriennummer}: Außerbetriebnahme {ab:dd.MM.yyyy}", ab.AddMonths(1)));
        }
        foreach (var t in Tses)
        {
            if (Neu(t.InBetrieb))
                offen.Add(($"TSE {t.Seriennummer}: Inbetriebnahme {t.InBetrieb:dd.MM.yyyy}", t.InBetrieb.AddMonths(1)));
            if (t.AusserBetrieb is { } ab && Neu(ab))
                offen.Add(($"TSE {t.Seriennummer}: Außerbetriebnahme {ab:dd.MM.yyyy}", ab.AddMonths(1)));
        }
        return offen;
    }

    /// <summary>Pflichtangaben, die noch fehlen.</summary>
    public IReadOnlyList<string> Fehlend()
    {
        var f = new List<string>();
        if (string.IsNullOrWhiteSpace(Steuernummer)) f.Add("Steuernummer");
        // The establishment name is not checked, and a blank street or a blank postal code and
        // town yields one shared entry.
        if (string.IsNullOrWhiteSpace(BetriebsstaetteStrasse) || string.IsNullOrWhiteSpace(BetriebsstaettePlzOrt))
            f.Add("Anschrift der Betriebsstätte");
        if (Kassen.Count == 0) f.Add("mindestens eine Kasse");
        // Adds one identical entry for each register without a serial number, so two such
        // registers give the same text twice.
        foreach (var k in Kassen.Where(k => string.IsNullOrWhiteSpace(k.Seriennummer)))
            f.Add("Seriennummer einer Kasse");
        foreach (var t in Tses.Where(t => string.IsNullOrWhiteSpace(t.BsiZertifizierungsId)))
            f.Add($"BSI-Zertifizierungs-ID der TSE {t.Seriennummer}");
        if (Tses.Count == 0) f.Add("mindestens eine TSE");
        return f;
    }

    /// <summary>Der Meldebogen, wie er in «Mein ELSTER» einzutragen ist – als Text.</summary>
    public string Meldebogen(DateOnly heute)
    {
        var sb = new StringBuilder();
        sb.AppendLine("MITTEILUNG ÜBER ELEKTRONISCHE AUFZEICHNUNGSSYSTEME (§ 146a Abs. 4 AO)");
        sb.AppendLine($"Stand {heute:dd.MM.yyyy} – zum Übertragen in Mein ELSTER");
        sb.AppendLine(new string('=', 72));
        sb.AppendLine($"Steuernummer:            {Steuernummer}");
        sb.AppendLine($"Betriebsstätte:          {BetriebsstaetteName}");
        sb.AppendLine($"                         {BetriebsstaetteStrasse}, {BetriebsstaettePlzOrt}");
        sb.AppendLine($"Anzahl Aufzeichnungssysteme: {Kassen.Count}");
        int n = 0;
        foreach (var k in Kassen)
        {
            sb.AppendLine().AppendLine($"--- Aufzeichnungssystem {++n} ---");
            sb.AppendLine($"Art:                     {k.Art}");
            sb.AppendLine($"Hersteller:              {k.Hersteller}");
            sb.AppendLine($"Modell:                  {k.Modell}");
            sb.AppendLine($"Seriennummer:            {k.Seriennummer}");
            sb.AppendLine($"Software / Version:      {k.Software} {k.SoftwareVersion}");
            sb.AppendLine($"Anschaffung:             {k.Angeschafft:dd.MM.yyyy}");
            if (k.AusserBetrieb is { } ab)
                sb.AppendLine($"Außerbetriebnahme:       {ab:dd.MM.yyyy}  Grund: {k.Grund}");
        }
        // Resetting the counter makes TSE numbering start again at 1 instead of continuing after
        // the registers.
        n = 0;
        foreach (var t in Tses)
        {
            sb.AppendLine().AppendLine($"--- Technische Sicherheitseinrichtung {++n} ---");
            sb.AppendLine($"Seriennummer:            {t.Seriennummer}");
            sb.AppendLine($"BSI-Zertifizierungs-ID:  {t.BsiZertifizierungsId}");
            sb.AppendLine($"Inbetriebnahme:          {t.InBetrieb:dd.MM.yyyy}");
            if (t.AusserBetrieb is { } ab)
                sb.AppendLine($"Außerbetriebnahme:       {ab:dd.MM.yyyy}");
        }
        // Fehlend runs after the form is built, so the warning comes at the end while the
        // incomplete fields still appear, blank, above it.
        var fehlend = Fehlend();
        if (fehlend.Count > 0)
            sb.AppendLine().AppendLine("ACHTUNG, es fehlt noch: " + string.Join(", ", fehlend));
        return sb.ToString();
    }

    public string Csv()
    {
        // Dates use the invariant culture, and a null date becomes an empty field.
        string D(DateOnly? d) => d?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // The header has eleven columns, and each row below fills all eleven, leaving the columns
        // that do not apply to its type empty; lines end with a bare \n.
        var sb = new StringBuilder("Typ;Seriennummer;Art;Hersteller;Modell;Software;Version;BSI-ID;Beginn;Ende;Grund\n");
        foreach (var k in Kassen)
            sb.Append($"Kasse;{k.Seriennummer};{k.Art};{k.Hersteller};{k.Modell};{k.Software};{k.SoftwareVersion};;{D(k.Angeschafft)};{D(k.AusserBetrieb)};{k.Grund}\n");
        foreach (var t in Tses)
            sb.Append($"TSE;{t.Seriennummer};;;;;;{t.BsiZertifizierungsId};{D(t.InBetrieb)};{D(t.AusserBetrieb)};\n");
        return sb.ToString();
    }
}

using Kasse.Core.Journal;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Abschluss;

/// <summary>
/// X-/Z-Bericht. Der X-Bericht ist wiederholbar und verändert nichts. Der Z-Abschluss schließt die
/// Periode seit dem letzten Abschluss ab.
/// </summary>
public sealed partial class KassenabschlussService
{
    private readonly string _kasse;
    private readonly IVorgangSpeicher _vorgaenge;
    private readonly IAbschlussSpeicher _abschluesse;
    private readonly VorgangService _vorgangService;
    private readonly Journal.Journal _journal;
    private readonly IZeitgeber _zeit;

    public KassenabschlussService(string kasse, IVorgangSpeicher vorgaenge, IAbschlussSpeicher abschluesse,
        VorgangService vorgangService, Journal.Journal journal, IZeitgeber zeit)
    {
        _kasse = kasse;
        _vorgaenge = vorgaenge;
        _abschluesse = abschluesse;
        _vorgangService = vorgangService;
        _journal = journal;
        _zeit = zeit;
    }

    /// <summary>Zwischenbericht: alles seit dem letzten Abschluss, ohne die Periode abzuschließen.</summary>
    public Kassenbericht XBericht()
        => Berechnen(istZ: false, zNr: null);

    /// <summary>Alle Z-Abschlüsse, nach Z-Nummer sortiert.</summary>
    public IReadOnlyList<Kassenbericht> Abschluesse()
        => _abschluesse.Alle().OrderBy(z => z.ZNr).ToList();

    /// <summary>Die Z-Abschlüsse von <paramref name="vonZNr"/> bis <paramref name="bisZNr"/> mit den
    /// abgeschlossenen Vorgängen ihrer Periode, nach Bonnummer sortiert.</summary>
    public IReadOnlyList<(Kassenbericht Abschluss, IReadOnlyList<Vorgang> Belege)> MitBelegen(long vonZNr, long bisZNr)
    {
        var ergebnis = new List<(Kassenbericht, IReadOnlyList<Vorgang>)>();
        long vonBonNr = 0;
        // Each period starts after the previous Z's last receipt number, so every Z must be
        // visited to advance vonBonNr, even those outside the requested range.
        foreach (var z in Abschluesse())
        {
            if (z.ZNr >= vonZNr && z.ZNr <= bisZNr)
            {
                ergebnis.Add((z, _vorgaenge.AbgeschlosseneNachBonNr(vonBonNr)
                    .Where(v => v.BonNr <= z.BisBonNr).OrderBy(v => v.BonNr).ToList()));
            }
            // Without this, a later Z would also list receipts that belong to earlier closings.
            vonBonNr = z.BisBonNr;
        }
        return ergebnis;
    }

    /// <summary>Z-Bericht: bucht eine Abweichung zwischen gezähltem und erwartetem Barbestand als
    /// Kassendifferenz, schreibt den Abschluss fest und trägt ihn ins Journal ein. Ein offener Bon
    /// mit Teilzahlung verhindert den Abschluss.</summary>
    public async Task<Kassenbericht> ZAbschluss(long gezaehlterBarbestandCent, string bedienerId, CancellationToken ct = default)
    {
        var offen = _vorgaenge.Offene();
        // Open receipts without payments do not block the closing; they are only counted in
        // OffeneVorgaenge.
        if (offen.Any(v => v.Zahlungen.Count > 0))
            throw new InvalidOperationException("Es gibt einen offenen Bon, auf dem schon ein Teilbetrag " +
                "kassiert wurde. Bitte zuerst fertig kassieren.");

        // Example: counted 10500, expected 10000 gives a booked difference of +500 cent; a
        // shortfall gives a negative amount.
        var differenz = gezaehlterBarbestandCent - XBericht().BarSollCent;
        if (differenz != 0)
            await _vorgangService.Geldbewegung(GvTyp.DifferenzSollIst, differenz, "Kassendifferenz", bedienerId, ct);

        // The Z is computed after the difference booking, so that booking is inside this period
        // and the new BarSollCent matches the counted cash.
        var z = Berechnen(istZ: true, zNr: (_abschluesse.LetzterZ()?.ZNr ?? 0) + 1);
        var letzterJournalEintrag = _journal.Letzter();
        // Links the closing to the journal state before its own entry is written.
        z = z with { JournalNr = letzterJournalEintrag?.Nr, JournalHash = letzterJournalEintrag?.Hash, OffeneVorgaenge = offen.Count };

        // Store before journaling, so the next LetzterZ already sees this period as closed.
        _abschluesse.Speichern(z);
        _journal.Schreiben("Kassenabschluss", z, bedienerId);
        return z;
    }

    private Kassenbericht Berechnen(bool istZ, long? zNr)
    {
        var letzter = _abschluesse.LetzterZ();
        var von = letzter?.BisUtc;
        var jetzt = _zeit.JetztUtc;
        // Receipts are selected by number, not by time, so the period continues seamlessly from
        // the last Z.
        var vorgaenge = _vorgaenge.AbgeschlosseneNachBonNr(letzter?.BisBonNr ?? 0).ToList();
        return Bericht(vorgaenge, istZ, zNr, von, jetzt, letzter?.BarSollCent ?? 0, letzter?.BisBonNr ?? 0);
    }

    /// <summary>Bericht für einen frei gewählten Zeitraum, auch über Z-Abschlüsse hinweg.
    /// Er verändert nichts.</summary>
    public Kassenbericht Zeitraum(DateTimeOffset vonUtc, DateTimeOffset bisUtc)
    {
        var vorgaenge = _vorgaenge.BeendeteZwischen(vonUtc, bisUtc).ToList();
        // The expected cash starts at zero here, because a free time range has no previous closing
        // to carry over.
        return Bericht(vorgaenge, istZ: false, null, vonUtc, bisUtc, 0, 0);
    }

    /// <summary>Der gemeinsame Rechenkern für X-, Z- und Zeitraum-Bericht. Enthält der Bericht keinen
    /// Vorgang mit Bonnummer, bleibt <paramref name="vorigeBisBonNr"/> die letzte Bonnummer.</summary>
    private Kassenbericht Bericht(List<Vorgang> alle, bool istZ, long? zNr,
        DateTimeOffset? von, DateTimeOffset bis, long vorigesSoll, long vorigeBisBonNr)
    {
        // Training and aborted transactions stay out of turnover, tax and payments but are counted
        // separately below.
        var echt = alle.Where(v => !v.Training && v.Status == VorgangStatus.Abgeschlossen).ToList();

        // Steuer je (Kennzeichen, Satz) aus der Bruttosumme jedes Vorgangs herausrechnen.
        var positionen = echt.SelectMany(v => v.Positionen).ToList();
        var steuerSummen = positionen
            .GroupBy(p => (p.SteuerKennzeichen, p.SatzBasispunkte))
            .Select(g =>
            {
                // Tax is extracted per transaction from its gross for this rate and then summed,
                // so the rounding follows each receipt rather than the grand total; net is gross
                // minus that sum.
                var steuer = echt.Sum(v => Steuerberechnung.SteuerAusBrutto(
                    v.Positionen.Where(p => p.SteuerKennzeichen == g.Key.SteuerKennzeichen && p.SatzBasispunkte == g.Key.SatzBasispunkte).Sum(p => p.BruttoCent),
                    g.Key.SatzBasispunkte));
                var brutto = g.Sum(p => p.BruttoCent);
                return new SteuerSumme(g.Key.SteuerKennzeichen, g.Key.SatzBasispunkte, brutto, steuer, brutto - steuer);
            })
            .OrderBy(s => s.Kennzeichen).ToList();

        var zahlungen = echt.SelectMany(v => v.Zahlungen)
            .GroupBy(z => z.Zahlart)
            .ToDictionary(g => g.Key, g => g.Sum(z => z.BetragCent));

        var geldbewegungen = echt
            .SelectMany(v => v.Positionen)
            .GroupBy(p => p.GvTyp)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.BruttoCent));

        var umsatz = echt
            .SelectMany(v => v.Positionen)
            .Where(p => p.GvTyp == GvTyp.Umsatz)
            .Sum(p => p.BruttoCent);

        // Only negative or zero lines that refer to a cancelled position count as cancellations.
        var stornos = positionen
            .Where(p => p.StorniertPosNr is not null && p.BruttoCent <= 0)
            .ToList();

        // Sollbestand: voriger Sollbestand plus alle Barzahlungen im Bericht.
        long barSoll;
        var vorhanden = zahlungen.TryGetValue(Zahlart.Bar, out var barVorgaenge) ? barVorgaenge : 0L;
        // Only cash payments change the expected amount; the previous Z's value carries over, so
        // it accumulates across periods.
        barSoll = vorigesSoll + vorhanden;

        // Receipt numbers come from all transactions, including training and aborted ones.
        var bonnummern = alle.Where(v => v.BonNr != null).Select(v => v.BonNr!.Value).ToList();
        return new Kassenbericht(
            istZ,
            zNr,
            _kasse,
            von,
            bis,
            bonnummern.Count > 0 ? bonnummern.Min() : null,
            bonnummern.Count > 0 ? bonnummern.Max() : null,
            echt.Count,
            alle.Count(v => v.Status == VorgangStatus.Abgebrochen),
            echt.Count(IstNachstorno),
            stornos.Count,
            stornos.Sum(p => p.BruttoCent),
            umsatz,
            steuerSummen,
            zahlungen,
            geldbewegungen,
            alle.Where(v => v.Training).Sum(v => v.SummeCent),
            barSoll,
            alle.Count(v => v.TseAusgefallen),
            bonnummern.Count > 0 ? bonnummern.Max() : vorigeBisBonNr,
            SoftwareInfo.Version);
    }

    /// <summary>Nachstorno: der Vorgang verweist auf den stornierten Ursprungsbeleg.</summary>
    private static bool IstNachstorno(Vorgang v) => v.ReferenzVorgangId is not null;
}

namespace Kasse.Core.Verkauf;

using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

public sealed partial class Kassiervorgang
{
    /// <summary>
    /// Übernimmt einen offenen Auftrag auf den aktuellen Bon: den Kunden, die Positionen samt
    /// Zusatztext und die Anzahlung je Steuerkategorie als Gegenposition. Ist keine Anzahlung zu
    /// verteilen, kennzeichnet eine Position über 0 Cent den Auftrag am Bon.
    /// </summary>
    public async Task AuftragUebernehmen(long auftragNr, string bediener, CancellationToken ct = default)
    {
        Auftrag auftrag = _stamm.Auftrag(auftragNr)
            ?? throw new InvalidOperationException($"Auftrag {auftragNr} ist unbekannt.");
        if (auftrag.Status != AuftragStatus.Offen) throw new InvalidOperationException("Der Auftrag ist schon erledigt.");
        Vorgang? aktuell = Aktuell;
        // A deposit-resolution position whose origin is this order number marks it as already
        // taken over, so the same order cannot be booked twice onto one receipt.
        if (aktuell != null && SichtbarePositionen(aktuell)
            .Any(p => p.GvTyp == GvTyp.Anzahlungsaufloesung && p.Herkunft == auftragNr.ToString()))
            throw new InvalidOperationException("Der Auftrag ist schon auf dem Bon.");
        // Every article of the order is looked up before anything is booked onto the receipt, so a
        // missing one stops the takeover with nothing booked.
        List<ArtikelStamm> artikelListe = auftrag.Positionen.Select(ap => _stamm.Artikel(ap.ArtikelNr)
            ?? throw new InvalidOperationException($"Artikel {ap.ArtikelNr} gibt es nicht mehr.")).ToList();
        if (auftrag.KundeNr != null) await KundeSetzen(auftrag.KundeNr, bediener, ct);
        foreach ((AuftragPosition ap, ArtikelStamm artikel) in auftrag.Positionen.Zip(artikelListe))
        {
            Position neu = await ArtikelBuchenAsync(artikel, ap.Menge, bediener, ap.EinzelpreisCent, ct);
            // The note is attached to the position just booked, by its position number.
            if (ap.Zusatztext != null) _vorgaenge.ZusatztextSetzen(Aktuell, neu.PosNr, ap.Zusatztext);
        }
        // With no items taken over there may be no current receipt yet, and the deposit position
        // needs one.
        if (Aktuell == null) Aktuell = await NeuerVorgang(bediener, ct);
        // When per-category deposits are recorded, or the total is zero, they are booked as stored
        // and zero entries are dropped; otherwise the total is split by the order's per-category
        // amounts.
        var gebucht = auftrag.AnzahlungJeKategorie.Count > 0 || auftrag.AnzahlungCent == 0
            ? [.. auftrag.AnzahlungJeKategorie.Where(x => x.Value != 0).Select(x => (x.Key, x.Value))]
            : Aufteilen(auftrag.AnzahlungCent, AuftragJeKategorie(auftrag));
        // Each deposit is booked with a negative amount so it offsets the order items in its own
        // tax category.
        if (gebucht.Count > 0)
            foreach ((Steuerkategorie kategorie, long betrag) in gebucht)
                _vorgaenge.PositionBuchen(Aktuell!, new Vorgaenge.Artikel(
                    AnzahlungNummer, $"abzgl. Anzahlung Auftrag {auftragNr}",
                    -betrag, kategorie, "", GvTyp.Anzahlungsaufloesung, false), 1m,
                    herkunft: auftragNr.ToString());
        // Ohne Anzahlung: eine Position über 0 Cent, die den Auftrag am Bon kennzeichnet
        else _vorgaenge.PositionBuchen(Aktuell!, new Vorgaenge.Artikel(
            AnzahlungNummer, $"Auftrag {auftragNr}", 0, Steuerkategorie.NullOderNichtSteuerbar,
            "", GvTyp.Anzahlungsaufloesung, false), 1m, herkunft: auftragNr.ToString());
    }

    /// <summary>
    /// Nach dem Abschluss eines Bons: Jede Anzahlungsposition mit Auftragsnummer in der Herkunft
    /// setzt den Auftrag auf „abgeholt“, auf einem Storno-Bon (<see cref="Vorgang.ReferenzVorgangId"/>)
    /// wieder auf „offen“. Eine eingestellte Anzahlung (<see cref="GvTyp.Anzahlungseinstellung"/>)
    /// erhöht die Anzahlung des Auftrags, gesamt und in ihrer Steuerkategorie.
    /// </summary>
    private void AuftraegeNachAbschluss(Vorgang v)
    {
        // Only deposit positions whose origin parses as a number are matched, so other origins are
        // skipped.
        foreach (Position ap in SichtbarePositionen(v)
            .Where(p => p.ArtikelNr == AnzahlungNummer && long.TryParse(p.Herkunft, out _)))
        {
            Auftrag? auftrag = _stamm.Auftrag(long.Parse(ap.Herkunft));
            // Orders that no longer exist are skipped rather than failing the receipt close.
            if (auftrag is null) continue;
            // A deposit payment adds its gross amount to both the total and its category, e.g.
            // 5000 plus 2000 cents gives 7000. Every other matched position marks the order
            // collected, or reopens it when the receipt references another one as a cancellation.
            Auftrag neu = ap.GvTyp switch
            {
                GvTyp.Anzahlungseinstellung =>
                    auftrag with { AnzahlungCent = auftrag.AnzahlungCent + ap.BruttoCent,
                        AnzahlungJeKategorie = new Dictionary<Steuerkategorie, long>(auftrag.AnzahlungJeKategorie)
                        { [ap.Steuerkategorie] = auftrag.AnzahlungJeKategorie.GetValueOrDefault(ap.Steuerkategorie) + ap.BruttoCent } },
                _ when v.ReferenzVorgangId is null =>
                    auftrag with { Status = AuftragStatus.Abgeholt, AbholBonNr = v.BonNr },
                _ =>
                    auftrag with { Status = AuftragStatus.Offen, AbholBonNr = null },
            };
            _stamm.AuftragSpeichern(neu, null);
        }
    }

    /// <summary>Geschäftsvorfalltypen, die ohne Umsatzsteuer gebucht werden.</summary>
    public static readonly GvTyp[] OhneSteuer =
        [GvTyp.MehrzweckgutscheinKauf, GvTyp.MehrzweckgutscheinEinloesung,
         GvTyp.Forderungsentstehung, GvTyp.Forderungsaufloesung, GvTyp.TrinkgeldAN];

    /// <summary>Eine Zeile der Rückgabe-Liste: eine Position des Bons mit der verkauften und der
    /// noch rückgebbaren Menge sowie ihrem Einzelpreis nach Rabatt.</summary>
    public sealed record RueckgabeZeile(Position Position, decimal Verkauft, decimal NochMoeglich,
        long EinzelpreisNachRabattCent);
}

/*
 * Books articles, vouchers and returns onto the open receipt in Aktuell, opening one through
 * NeuerVorgang only when something is about to be booked. ArtikelBuchenAsync settles the price and
 * tax category first. It then books the main line, an optional combo share and an optional deposit
 * line. GutscheinVerkaufenAsync books one untaxed voucher line. RueckgabeBuchenAsync books a line
 * from an earlier receipt with negative quantity, followed by its attachments. Every line goes
 * through _vorgaenge.PositionBuchen.
 */
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;
using Kasse.Core.Vorgaenge;

namespace Kasse.Core.Verkauf;

public sealed partial class Kassiervorgang
{
    /// <summary>
    /// Einen Artikel auf den laufenden Bon buchen; ohne offenen Bon entsteht ein neuer. Ein Kombi-Anteil wird als
    /// eigene Zeile abgespalten, Pfand folgt als eigene Zeile.
    /// </summary>
    public async Task<Position> ArtikelBuchenAsync(ArtikelStamm artikel, decimal menge, string bediener, long? preisCent = null,
        CancellationToken ct = default)
    {
        if (Aktuell is null)
        {
            Aktuell = await NeuerVorgang(bediener, ct);
        }
        if (preisCent is null && Preisliste2 && artikel.Vk2BruttoCent is long vk2)
        {
            preisCent = vk2;
        }
        if (preisCent is null && artikel.Staffel.Count > 0)
        {
            preisCent = artikel.PreisFuerMenge(menge);
        }
        // For take-away the article switches to its take-away tax category, or keeps its normal
        // one when none is set.
        bool ausserHaus = AusserHausBuchen(artikel);
        Artikel kassenArtikel = artikel.FuerKasse();
        if (ausserHaus)
        {
            kassenArtikel = kassenArtikel with { Steuerkategorie = artikel.SteuerkategorieAusserHaus ?? artikel.Steuerkategorie };
        }
        long bruttoCent = preisCent ?? kassenArtikel.VkBruttoCent;
        long kombiCent = 0;
        // The combo share is split off only for shares strictly between 0 and 100 and only when
        // the sale is not tax-free. Example: 455 cents at 30 % gives 136.5, rounded to 137, so the
        // main line gets 318. The two lines always add up to the original gross.
        if (artikel.KombiAnteilProzent is decimal anteil && anteil > 0m && anteil < 100m && !UstFrei)
        {
            kombiCent = (long)Math.Round(bruttoCent * anteil / 100m, MidpointRounding.AwayFromZero);
            preisCent = bruttoCent - kombiCent;
        }
        (Artikel gebucht, long? preis) = SteuerfreiUmrechnen(kassenArtikel, preisCent);
        // This main line is what the method returns; the combo and deposit lines follow it on the
        // receipt.
        Position position = _vorgaenge.PositionBuchen(Aktuell, gebucht, menge, preis, null, null, null, null, null);
        GastroZeile(position, ausserHaus);
        if (kombiCent > 0)
        {
            // The combo line repeats the quantity and carries its own tax category. Its text falls
            // back to "Getränk" when no combo text is set.
            Artikel kombi = new(KombiPrefix + artikel.Nummer,
                "  davon " + (string.IsNullOrWhiteSpace(artikel.KombiText) ? "Getränk" : artikel.KombiText.Trim()),
                kombiCent, artikel.KombiSteuerkategorie, artikel.Einheit, GvTyp.Umsatz, artikel.Rabattfaehig);
            GastroZeile(_vorgaenge.PositionBuchen(Aktuell, kombi, menge, kombiCent, null, null, null, null, null), ausserHaus);
        }
        if (artikel.PfandCent > 0)
        {
            // The deposit takes the tax category of the booked main article, after the tax-free
            // conversion. It is never discountable and is passed to GastroZeile with ausserHaus
            // false.
            Artikel pfand = new(PfandPrefix + artikel.Nummer, "Pfand", artikel.PfandCent, gebucht.Steuerkategorie, "Stk", GvTyp.Pfand, false);
            GastroZeile(_vorgaenge.PositionBuchen(Aktuell, pfand, menge, null, null, null, null, null, null), false);
        }
        return position;
    }

    /// <summary>
    /// Einen Gutschein verkaufen oder eine Wertkarte aufladen; ohne Nummer vergibt die Kasse eine neue.
    /// </summary>
    public async Task<Position> GutscheinVerkaufenAsync(string? nummer, long wertCent, bool wertkarte, string bediener,
        CancellationToken ct = default)
    {
        if (wertCent <= 0)
        {
            throw new ArgumentException("Bitte einen Gutscheinwert eingeben.");
        }
        nummer = string.IsNullOrWhiteSpace(nummer) ? NeueGutscheinNummer() : nummer.Trim();
        // A stored card may be topped up under an existing number, but a voucher number must not
        // exist yet.
        if (!wertkarte && _stamm.Gutschein(nummer) is not null)
        {
            throw new InvalidOperationException("Gutschein " + nummer + " gibt es schon.");
        }
        // The checks run before a receipt is opened, so a rejected voucher leaves no empty receipt
        // behind.
        if (Aktuell is not null && Aktuell.Positionen.Any(p => p.ArtikelNr == GutscheinPrefix + nummer))
        {
            throw new InvalidOperationException("Gutschein " + nummer + " ist schon auf diesem Bon.");
        }
        if (Aktuell is null)
        {
            Aktuell = await NeuerVorgang(bediener, ct);
        }
        Artikel gutschein = new(GutscheinPrefix + nummer,
            wertkarte ? "Wertkarte " + nummer + " aufladen" : "Gutschein " + nummer,
            wertCent, Steuerkategorie.NullOderNichtSteuerbar, "Stk", GvTyp.MehrzweckgutscheinKauf, false);
        // Vouchers are always booked as one piece at their face value.
        return _vorgaenge.PositionBuchen(Aktuell, gutschein, 1m, null, null, null, null, null, null);
    }

    /// <summary>
    /// Eine Zeile eines früheren Bons zurücknehmen, zum Preis nach Rabatt; die Anhänge der Zeile gehen mit zurück.
    /// </summary>
    public async Task<Position> RueckgabeBuchenAsync(Vorgang bon, int posNr, decimal menge, string bediener,
        CancellationToken ct = default)
    {
        if (menge <= 0m)
        {
            throw new ArgumentException("Bitte eine Menge größer 0 angeben.");
        }
        // Only rows offered by Rueckgabefaehig can be returned.
        RueckgabeZeile zeile = Rueckgabefaehig(bon).SingleOrDefault(z => z.Position.PosNr == posNr)
            ?? throw new InvalidOperationException("Diese Zeile kann nicht zurückgegeben werden.");
        if (menge > zeile.NochMoeglich)
        {
            throw new InvalidOperationException($"Höchstens {zeile.NochMoeglich:0.###} können noch zurückgegeben werden.");
        }
        // The Herkunft link of the main return line stops the same original row from appearing
        // twice in the current return.
        if (Aktuell is not null && Aktuell.Positionen.Any(p => p.Herkunft == Herkunft(bon, zeile.Position)))
        {
            throw new InvalidOperationException("Diese Zeile ist schon in der aktuellen Rückgabe.");
        }
        if (Aktuell is null)
        {
            Aktuell = await NeuerVorgang(bediener, ct);
        }
        Position original = zeile.Position;
        Artikel zurueck = new(original.ArtikelNr ?? "", $"Rückgabe {original.Text} (Bon {bon.BonNr})",
            zeile.EinzelpreisNachRabattCent, original.Steuerkategorie, original.Einheit, GvTyp.Umsatz, false);
        // The negative quantity turns the row into a refund. It keeps the original row's tax rate
        // id and links back to it through Herkunft.
        Position rueckgabe = _vorgaenge.PositionBuchen(Aktuell, zurueck, -menge, zeile.EinzelpreisNachRabattCent, null, null,
            Herkunft(bon, original), null, original.SteuersatzId);

        var sichtbar = SichtbarePositionen(bon);
        // Bonrabatte ohne Bezug und rabattfähiger Umsatz je Steuerkategorie, für den Preis der Anhänge nach Rabatt.
        Dictionary<Steuerkategorie, long> rabatte = sichtbar
            .Where(p => p.GvTyp == GvTyp.Rabatt && !p.BezugPosNr.HasValue)
            .GroupBy(p => p.Steuerkategorie)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.BruttoCent));
        // For each tax category this sums every discountable positive sales row, each together
        // with the discount rows pointing at it. With the per-category receipt discounts above,
        // this feeds the discounted price of each attachment.
        Dictionary<Steuerkategorie, long> basis = sichtbar
            .Where(p => p.GvTyp == GvTyp.Umsatz && p.Rabattfaehig && p.BruttoCent > 0)
            .GroupBy(p => p.Steuerkategorie)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.BruttoCent
                + sichtbar.Where(r => r.GvTyp == GvTyp.Rabatt && r.BezugPosNr == p.PosNr).Sum(r => r.BruttoCent)));
        // Attachments go back with the same quantity as the main row. Sales attachments are priced
        // after discount; other kinds keep their unit price. Unlike the main row, they carry no
        // Herkunft.
        foreach (Position anhang in Anhaenge(bon, original))
        {
            long einzelCent = anhang.GvTyp == GvTyp.Umsatz
                ? EinzelpreisNachRabatt(sichtbar, anhang, rabatte, basis)
                : anhang.EinzelpreisCent;
            Artikel anhangArtikel = new(anhang.ArtikelNr, anhang.Text, einzelCent, anhang.Steuerkategorie, anhang.Einheit, anhang.GvTyp, false);
            _vorgaenge.PositionBuchen(Aktuell, anhangArtikel, -menge, einzelCent, null, null, null, null, anhang.SteuersatzId);
        }
        return rueckgabe;
    }
}

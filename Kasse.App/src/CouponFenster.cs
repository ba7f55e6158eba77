/*
 * Lists discount coupons in a table and offers buttons to create one, edit one, or toggle whether
 * it is active. An edit runs through five prompts and stops at the first one cancelled. The
 * answers are then parsed inside Hilfen.Versuchen, and a modified copy of the record is saved
 * through K.Stamm.RabattcouponSpeichern together with the logged-in user, after which the table is
 * reloaded. Laden applies the base window's checkbox as a filter and wraps each coupon in a Zeile
 * that formats it for display.
 */
using System.Linq;
using System.Windows;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Rabattcoupons: anlegen, ändern, sperren, freigeben (deaktivieren statt löschen).
/// </summary>
public sealed class CouponFenster : ListenFenster
{
    public CouponFenster() : base("Rabattcoupons", "auch gesperrte Coupons zeigen")
    {
        // The second argument matches a Zeile property name, for example "Ab" for the column "ab
        // Einkauf".
        Spalte("Code", "Code", 160);
        Spalte("Bezeichnung", "Bezeichnung", 260);
        Spalte("Rabatt", "Rabatt", 100);
        Spalte("ab Einkauf", "Ab", 110);
        Spalte("gültig bis", "Bis", 110);
        Spalte("Status", "Status", 90);

        // An empty coupon goes through the same prompts and the same save call as an edit.
        Knopf("Neu", () => Bearbeiten(new Rabattcoupon()));
        Knopf("Ändern", () => { if (Tabelle.SelectedItem is Zeile z) Bearbeiten(z.C); });
        Knopf("Sperren / freigeben", () => Hilfen.Versuchen(this, () =>
        {
            if (Tabelle.SelectedItem is not Zeile z) return;
            // The with expression toggles Aktiv on a copy. Laden runs afterwards, so a newly
            // blocked coupon disappears from the list unless the checkbox is set.
            K.Stamm.RabattcouponSpeichern(z.C with { Aktiv = !z.C.Aktiv }, K.Angemeldet);
            Laden();
        }));
        SchliessenKnopf();
    }

    public sealed record Zeile(Rabattcoupon C)
    {
        public string Code => C.Code;
        public string Bezeichnung => C.Bezeichnung;
        /// <summary>
        /// A percentage takes priority over a euro amount. Prozent 10 shows as "10 %", and if
        /// BetragCent is missing the amount shows as 0.
        /// </summary>
        public string Rabatt => C.Prozent is { } p ? $"{p:0.##} %" : $"{Hilfen.Euro(C.BetragCent.GetValueOrDefault())} €";
        /// <summary>
        /// A minimum of 0 means there is no minimum purchase, so the cell stays empty.
        /// </summary>
        public string Ab => C.MindestumsatzCent == 0 ? "" : Hilfen.Euro(C.MindestumsatzCent) + " €";
        public string Bis => C.GueltigBis?.ToString("dd.MM.yyyy") ?? "";
        public string Status => C.Aktiv ? "aktiv" : "gesperrt";
    }

    private void Bearbeiten(Rabattcoupon c)
    {
        // Each prompt is prefilled with the current value. A null answer means the prompt was
        // cancelled, and the whole edit is dropped without saving.
        var code = Hilfen.Abfragen(this, "Coupon", "Code (wird gescannt oder eingetippt):", c.Code);
        if (code is null) return;
        var bez = Hilfen.Abfragen(this, "Coupon", "Bezeichnung:", c.Bezeichnung);
        if (bez is null) return;
        // The prefill uses the same format the parser expects, so a percentage keeps its trailing
        // % when the dialog is confirmed unchanged.
        var rabatt = Hilfen.Abfragen(this, "Coupon", "Rabatt: z. B. 10% oder 5,00 (Euro):",
            c.Prozent is { } p ? $"{p:0.##}%" : c.BetragCent is { } b ? Hilfen.Euro(b) : "");
        if (rabatt is null) return;
        var ab = Hilfen.Abfragen(this, "Coupon", "Mindesteinkauf in Euro (leer = keiner):",
            c.MindestumsatzCent == 0 ? "" : Hilfen.Euro(c.MindestumsatzCent));
        if (ab is null) return;
        var bis = Hilfen.Abfragen(this, "Coupon", "Gültig bis (TT.MM.JJJJ, leer = unbegrenzt):",
            c.GueltigBis?.ToString("dd.MM.yyyy") ?? "");
        if (bis is null) return;
        Hilfen.Versuchen(this, () =>
        {
            decimal? prozent = null;
            long? betrag = null;
            var r = rabatt.Trim();
            // A trailing % makes the value a percentage, and anything else is read as euros. Only
            // one of prozent and betrag gets set. Because '.' is replaced by ',' before parsing
            // with de-DE, both "7.5%" and "7,5%" give 7.5.
            if (r.EndsWith('%'))
                prozent = decimal.Parse(r.TrimEnd('%').Trim().Replace('.', ','), System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
            else
                betrag = Hilfen.CentLesen(r, "Rabatt");
            // A blank answer means no expiry. Any other text must match dd.MM.yyyy exactly,
            // otherwise the exception stops the save.
            var gb = string.IsNullOrWhiteSpace(bis)
                ? (System.DateOnly?)null
                : System.DateOnly.TryParseExact(bis.Trim(), "dd.MM.yyyy", out var d)
                    ? d : throw new System.ArgumentException("Datum bitte als TT.MM.JJJJ.");
            K.Stamm.RabattcouponSpeichern(c with
            {
                Code = code.Trim(),
                Bezeichnung = bez.Trim(),
                Prozent = prozent,
                BetragCent = betrag,
                MindestumsatzCent = string.IsNullOrWhiteSpace(ab) ? 0 : Hilfen.CentLesen(ab, "Mindesteinkauf"),
                GueltigBis = gb,
            }, K.Angemeldet);
            Laden();
        });
    }

    protected override void Laden()
    {
        // IsChecked is a bool?, so an undetermined checkbox counts as unchecked.
        var auchGesperrte = AlleZeigen.IsChecked == true;
        Tabelle.ItemsSource = K.Stamm.Rabattcoupons().Where(c => auchGesperrte || c.Aktiv)
                                     .Select(c => new Zeile(c)).ToList();
    }
}

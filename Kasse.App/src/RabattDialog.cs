/*
 * Asks for a discount either as a percentage or as a euro amount, with six percentage quick
 * buttons. A free-entry field shows a live preview of both readings of the typed number. The
 * result tuple has exactly one part set, depending on which button ended the dialog.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Kasse.App;

/// <summary>Dialog für einen Umsatzrabatt (in % oder Euro).</summary>
internal static class RabattDialog
{
    /// <summary>
    /// Fragt nach einem Rabatt auf den <paramref name="basisCent"/> (Summe vor Rabatt).
    /// Rückgabe: <c>Prozent</c> (z. B. 10,00 für 10 %) ODER
    /// <c>BetragCent</c> (5,00 €); null bei Abbruch.
    /// </summary>
    public static (decimal? Prozent, long? BetragCent)? Zeigen(
        Window besitzer, string titel, long basisCent)
    {
        (decimal? Prozent, long? BetragCent)? ergebnis = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel(titel, 20));
        panel.Children.Add(new TextBlock
        {
            Text = $"Betrag vor Rabatt: {Dialog.Euro(basisCent)}",
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8),
        });
        var feld = Dialog.Feld("", 26);
        var vorschau = new TextBlock { FontSize = 16, Margin = new Thickness(0, 0, 0, 8) };
        var f = Dialog.Fenster(besitzer, titel, panel, 560);

        decimal? Wert()
        {
            // A dot is replaced by a comma before parsing with de-DE, so "7.5" reads as 7,5.
            // Unparseable, zero or negative input yields null.
            if (!decimal.TryParse(feld.Text.Trim().Replace('.', ','), NumberStyles.Number,
                    CultureInfo.GetCultureInfo("de-DE"), out var wert) || wert <= 0m)
                return null;
            return wert;
        }

        void Berechnen()
        {
            if (Wert() is not { } wert)
            {
                vorschau.Text = "";
                return;
            }
            // Worked example: basis 2000 cents and input 5 gives round(2000·5/100) = 100 cents,
            // i.e. 5 % = 1,00 €.
            var euro = (long)Math.Round(basisCent * wert / 100m);
            // Reads the same number as euros. With basis 2000 cents, 5 € is 500 cents, and
            // 500·100/2000 = 25 %. A zero basis shows 0 % to avoid dividing by zero.
            var prozent = basisCent > 0 ? wert * 100m * 100m / basisCent : 0m;
            vorschau.Text = $"{wert:0.##} % = {Dialog.Euro(euro)}   ·   {wert:0.00} € = {prozent:0.#} %";
        }

        // Schnellwahl: ein Tipp, fertig.
        var schnell = new UniformGrid { Columns = 6 };
        // A quick button sets the percentage directly and closes the dialog, without touching the
        // free-entry field.
        foreach (var prozent in new[] { 5m, 10m, 15m, 20m, 25m, 50m })
        {
            schnell.Children.Add(Dialog.Taste($"{prozent:0} %", (_, _) =>
            {
                ergebnis = (prozent, null);
                f.DialogResult = true;
            }, false, 18));
        }
        panel.Children.Add(schnell);

        panel.Children.Add(new TextBlock { Text = "oder frei eingeben:", Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(feld);
        panel.Children.Add(vorschau);
        // The preview is recalculated on every text change. Invalid input clears it.
        feld.TextChanged += (_, _) => Berechnen();

        var knoepfe = new UniformGrid { Columns = 3, Margin = new Thickness(0, 4, 0, 0) };
        knoepfe.Children.Add(Dialog.Taste("in Prozent", (_, _) =>
        {
            // With invalid input the button does nothing and the dialog stays open.
            if (Wert() is { } wert)
            {
                ergebnis = (wert, null);
                f.DialogResult = true;
            }
        }, true, 18));
        knoepfe.Children.Add(Dialog.Taste("in Euro", (_, _) =>
        {
            if (Wert() is { } wert)
            {
                // Euros are converted to whole cents and rounded, so 5,005 becomes 500 cents under
                // the default banker's rounding.
                ergebnis = (null, (long)Math.Round(wert * 100m));
                f.DialogResult = true;
            }
        }, true, 18));
        var abbruch = Dialog.Taste("Abbrechen", (_, _) => f.DialogResult = false, false, 18);
        abbruch.IsCancel = true;
        knoepfe.Children.Add(abbruch);
        panel.Children.Add(knoepfe);

        // Focus goes to the entry field once the window has loaded, so typing can start at once.
        f.Loaded += (_, _) => feld.Focus();
        return f.ShowDialog() == true ? ergebnis : null;
    }
}

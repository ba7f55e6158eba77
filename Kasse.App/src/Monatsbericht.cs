/*
 * Lets the user pick one of the last 36 calendar months in a modal dialog, then shows that month's
 * report with a print option, after checking the reports permission. Zeigen records the chosen
 * month only when the show button is pressed and passes it to Erstellen inside Hilfen.Versuchen.
 * Erstellen turns the month into a UTC range from its first local midnight up to the next month's.
 * It then combines the closing figures for that range with product-group and per-day evaluations
 * of the finished transactions, under a header text.
 */
global using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Abschluss;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Monatsbericht.</summary>
internal static class Monatsbericht
{
    private static KassenKontext K => KassenKontext.Aktuell;

    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    public static void Zeigen(Window besitzer)
    {
        if (!K.Darf(Kasse.Core.Stammdaten.Recht.Berichte)) { Hilfen.Fehler(besitzer, new UnauthorizedAccessException("Für Berichte fehlt die Berechtigung.")); return; }
        var heute = DateTime.Today;
        // Index i is the first day of the month i months back, so index 0 is the current month and
        // index 35 the oldest; the combo box items below are added in the same order, which lets
        // the selected index be used directly on this list.
        var monate = Enumerable.Range(0, 36).Select(i => new DateTime(heute.Year, heute.Month, 1).AddMonths(-i)).ToList();
        var auswahl = new ComboBox { FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 4, 0, 12) };
        foreach (var m in monate) auswahl.Items.Add(m.ToString("MMMM yyyy", De) + (m.Month == heute.Month && m.Year == heute.Year ? " (laufend, bis heute)" : ""));
        auswahl.SelectedIndex = heute.Day <= 10 ? 1 : 0;   // in den ersten Tagen lohnt der letzte Monat

        DateTime? gewaehlt = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel("Monatsbericht", 20));
        panel.Children.Add(new TextBlock { Text = "Monat", FontSize = 16 });
        panel.Children.Add(auswahl);
        var tasten = new UniformGrid { Columns = 2 };
        var fenster = Dialog.Fenster(besitzer, "Monatsbericht", panel, 460);
        // Math.Max maps an empty selection (-1) to index 0, the current month.
        var anzeigen = Dialog.Taste("Bericht anzeigen", (_, _) => { gewaehlt = monate[Math.Max(0, auswahl.SelectedIndex)]; fenster.Close(); }, true);
        anzeigen.IsDefault = true;
        var aus = Dialog.Taste("Abbrechen", (_, _) => fenster.Close());
        aus.IsCancel = true;
        tasten.Children.Add(anzeigen); tasten.Children.Add(aus);
        panel.Children.Add(tasten);
        fenster.ShowDialog();
        // gewaehlt stays null when the dialog is left by cancelling or closing the window, so no
        // report is built.
        if (gewaehlt is not { } monat) return;
        Hilfen.Versuchen(besitzer, () =>
        {
            var text = Erstellen(monat);
            Hilfen.TextZeigen(besitzer, "Monatsbericht " + monat.ToString("MMMM yyyy", De), text, w => Bondrucker.TextDrucken(w, text));
        });
    }

    /// <summary>Der Monatsbericht eines Kalendermonats: Tage, Endsummen, Artikelgruppen.</summary>
    public static string Erstellen(DateTime monat)
    {
        var z = K.Zeitzone;
        // The offset is looked up for that local moment itself, so a month that spans a
        // daylight-saving change gets a different offset at its start than at its end.
        DateTimeOffset Utc(DateTime lokal) => new DateTimeOffset(lokal, z.GetUtcOffset(lokal)).ToUniversalTime();
        var von = Utc(monat);
        // The range runs from von up to bis, which is the first local midnight of the following
        // month.
        var bis = Utc(monat.AddMonths(1));
        var bons = Auswertungen.Bons(K.Vorgaenge.BeendeteZwischen(von, bis), von, bis);
        var kopf = $"MONATSBERICHT {monat.ToString("MMMM yyyy", De).ToUpper(De)}\n" +
                   $"Zeitraum {monat:dd.MM.yyyy} – {monat.AddMonths(1).AddDays(-1):dd.MM.yyyy}, erstellt {DateTime.Now:dd.MM.yyyy HH:mm}";
        return Berichte.Monatsbericht(K.Abschluss.Zeitraum(von, bis),
            Auswertungen.Erstellen(bons, AuswertungArt.Warengruppen, z, K.Stamm),
            Auswertungen.Erstellen(bons, AuswertungArt.Tage, z, K.Stamm), kopf);
    }
}

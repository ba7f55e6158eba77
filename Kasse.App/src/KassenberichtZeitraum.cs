/*
 * Asks for a date range in a modal dialog, with both pickers set to today, then builds a cash
 * report over that range and hands it to the preview and print window. The local ok flag is set
 * only by the show button. Closing with Abbrechen, Escape or the window frame leaves ok false, and
 * then no report is built.
 */
using System.Windows;
using System.Windows.Controls;

namespace Kasse.App;

/// <summary>Zeitraum-Kassenbericht: von … bis (Datumswahl), als Vorschau und Druck.</summary>
internal static class KassenberichtZeitraum
{
    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Zeigen(Window besitzer)
    {
        var heute = DateTime.Today;
        static DatePicker NeuesDatum(DateTime d) => new() { SelectedDate = d, FontSize = 18, Margin = new Thickness(0, 4, 0, 12) };
        var von = NeuesDatum(heute);
        var bis = NeuesDatum(heute);
        var stapel = new StackPanel { Margin = new Thickness(16) };
        stapel.Children.Add(Dialog.Titel("Kassenbericht für einen Zeitraum", 20));
        stapel.Children.Add(new TextBlock { Text = "Ein Tag, eine Woche oder ein beliebiger Zeitraum. Der Bericht ist eine Übersicht und ersetzt nicht den täglichen Kassenabschluss.",
            TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 12) });
        stapel.Children.Add(new TextBlock { Text = "von", FontSize = 16 });
        stapel.Children.Add(von);
        stapel.Children.Add(new TextBlock { Text = "bis", FontSize = 16 });
        stapel.Children.Add(bis);
        var fenster = Dialog.Fenster(besitzer, "Kassenbericht Zeitraum", stapel, 480);
        // Captured by the show button's handler; this is the only way the code after ShowDialog
        // learns which way the dialog was closed.
        bool ok = false;
        var reihe = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var anzeigenTaste = Dialog.Taste("Bericht anzeigen", (_, _) => { ok = true; fenster.Close(); }, true, 18);
        // IsDefault makes Enter trigger the show button, and IsCancel on the other button makes
        // Escape close the dialog.
        anzeigenTaste.IsDefault = true;
        var abbrechenTaste = Dialog.Taste("Abbrechen", (_, _) => fenster.Close(), false, 18);
        abbrechenTaste.IsCancel = true;
        reihe.Children.Add(anzeigenTaste);
        reihe.Children.Add(abbrechenTaste);
        stapel.Children.Add(reihe);
        fenster.ShowDialog();
        if (!ok) return;

        Hilfen.Versuchen(besitzer, () =>
        {
            // A cleared picker falls back to today, so an empty field never stops the report.
            var vonTag = von.SelectedDate?.Date ?? heute;
            var bisTag = bis.SelectedDate?.Date ?? heute;
            // A reversed choice is swapped rather than rejected, so picking a later von than bis
            // still gives the same range.
            if (bisTag < vonTag) (vonTag, bisTag) = (bisTag, vonTag);
            var kopf = $"KASSENBERICHT {Kasse.Core.Abschluss.Berichtstexte.Zeitraum(DateOnly.FromDateTime(vonTag), DateOnly.FromDateTime(bisTag))}\nErstellt {DateTime.Now:dd.MM.yyyy HH:mm}";
            // The upper bound is the start of the day after bisTag, so the last chosen day is
            // fully covered; with von equal to bis the report spans exactly one local day.
            string text = Kasse.Core.Abschluss.Berichte.Text(K.Abschluss.Zeitraum(BerichtDruck.TagesbeginnUtc(vonTag), BerichtDruck.TagesbeginnUtc(bisTag.AddDays(1))),
                kopf);
            BerichtDruck.Zeigen(besitzer, "Kassenbericht Zeitraum", text);
        });
    }
}

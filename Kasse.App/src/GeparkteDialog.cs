/*
 * Lets the operator pick one parked receipt from a list of buttons and returns its transaction id.
 * Each button shows the opening time, the total, the visible line count and the first three item
 * texts.
 */
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Liste der geparkten Bons zum Zurückholen. Kommt der Kunde später zurück, wird der
/// gewählte Bon wieder aufgerufen.
/// </summary>
internal static class GeparkteDialog
{
    /// <summary>Die gewählte Vorgangs-Id oder null bei Abbruch.</summary>
    public static Guid? Zeigen(Window besitzer, IReadOnlyList<Vorgang> geparkte, TimeZoneInfo zone)
    {
        // With nothing parked, only a message is shown and no window is opened.
        if (geparkte.Count == 0)
        {
            MessageBox.Show(besitzer, "Es gibt keine geparkten Bons.", "Geparkte Bons");
            return null;
        }
        Guid? wahl = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel("Geparkten Bon zurückholen", 20));
        var f = Dialog.Fenster(besitzer, "Geparkte Bons", panel, 640);
        foreach (var g in geparkte)
        {
            var sichtbar = Kasse.Core.Verkauf.Kassiervorgang.SichtbarePositionen(g);
            // The opening time is stored in UTC and shown in the zone passed in by the caller.
            var zeit = TimeZoneInfo.ConvertTime(g.EroeffnetUtc, zone);
            var zeile = $"{zeit:HH:mm}   {Dialog.Euro(g.SummeCent)}   {sichtbar.Count} Zeilen   " +
                        string.Join(", ", sichtbar.Take(3).Select(p => p.Text));
            // The id is copied into a local so that each button's handler returns its own receipt.
            var id = g.Id;
            var taste = Dialog.Taste(zeile, (_, _) =>
            {
                wahl = id;
                f.DialogResult = true;
            }, false, 16);
            taste.HorizontalContentAlignment = HorizontalAlignment.Left;
            panel.Children.Add(taste);
        }
        var abbruch = Dialog.Taste("Abbrechen", (_, _) => f.DialogResult = false, false, 18);
        abbruch.IsCancel = true;
        panel.Children.Add(abbruch);
        // `wahl` counts only if the dialog closed with true. Cancel, Escape or closing the window
        // gives null.
        return f.ShowDialog() == true ? wahl : null;
    }
}

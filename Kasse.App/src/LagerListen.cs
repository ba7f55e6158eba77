using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Abschluss;
using Kasse.Core.Beleg;

namespace Kasse.App;

/// <summary>Inventurlisten drucken (Handbuch 9) sowie die Lagerbewertung im Handel (Handbuch 13).</summary>
internal static class LagerListen
{
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// Product group (Warengruppe) number resolved to its name; an unknown group 0 yields an empty text, any
    /// other unknown number is shown as the number itself.
    /// </summary>
    private static string Gruppe(int nr) => K.Stamm.Warengruppe(nr)?.Bezeichnung ?? (nr == 0 ? "" : nr.ToString());

    /// <summary>„Bestandsinventur → Listen drucken“ (9.3 bzw. 9.5): Zählliste ohne Bestand oder mit Bestandsspalte.</summary>
    public static void Zaehlliste(Window besitzer)
    {
        bool? mitSoll = null;
        StackPanel auswahl = new() { Margin = new Thickness(16) };
        auswahl.Children.Add(Dialog.Titel("Inventurliste drucken"));
        auswahl.Children.Add(new TextBlock
        {
            Text = "Die Zählliste hat eine leere Spalte zum Eintragen der gezählten Menge. "
                 + "Die Bestandsliste zeigt zusätzlich den Bestand laut Kasse.",
            TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 0, 0, 12),
        });
        Window fenster = Dialog.Fenster(besitzer, "Inventurliste", auswahl);
        UniformGrid tasten = new() { Columns = 1 };
        // The first button is the main choice: the count list without the stock column.
        tasten.Children.Add(Dialog.Taste("Zählliste (ohne Bestand)", (_, _) => { mitSoll = false; fenster.Close(); }, haupt: true));
        tasten.Children.Add(Dialog.Taste("Bestandsliste (mit Bestand)", (_, _) => { mitSoll = true; fenster.Close(); }));
        Button abbrechen = Dialog.Taste("Abbrechen", (_, _) => fenster.Close());
        abbrechen.IsCancel = true;
        tasten.Children.Add(abbrechen);
        auswahl.Children.Add(tasten);
        fenster.ShowDialog();
        // Stays null when the window is closed by "Abbrechen", Escape or the title bar, so nothing
        // is printed.
        if (mitSoll is not { } soll) { return; }
        Hilfen.Versuchen(besitzer, () => BerichtDruck.Zeigen(besitzer,
            soll ? "Inventur – Bestandsliste" : "Inventur – Zählliste",
            Berichtstexte.Zaehlliste(K.Stamm.Lagerbewertung(), Gruppe, soll, DateTime.Now, BerichtDruck.Firma)));
    }

    /// <summary>„Monatsabschluss → Verkaufswert Lager“ (13.9): Lagerbewertung mit Hinweis bei negativem Bestand.</summary>
    public static void Lagerbewertung(Window besitzer)
    {
        // Loading and building the report run inside Versuchen, so an error in either is reported
        // to the owner window instead of escaping.
        Hilfen.Versuchen(besitzer, () =>
        {
            var liste = K.Stamm.Lagerbewertung();
            // A single article with negative stock is enough to show the note; the report is still
            // produced.
            string hinweis = liste.Any(w => w.Bestand < 0)
                ? "Einige Artikel haben einen negativen Bestand. Die Bewertung stimmt erst nach einer Inventur."
                : null;
            BerichtDruck.Zeigen(besitzer, "Lagerbewertung",
                Berichtstexte.Lagerbewertung(liste, Gruppe, DateTime.Now, BerichtDruck.Firma), hinweis);
        });
    }
}

using Kasse.Core.Beleg;
using System.Windows;
using System.Windows.Controls;

namespace Kasse.App;

/// <summary>
/// Berichte an wahlweise Bondrucker oder einen Windows-Drucker (A4 oder PDF) schicken.
/// </summary>
internal static class BerichtDruck
{
    static KassenKontext K => KassenKontext.Aktuell;

    public static string Firma => K.Stamm.BelegEinstellungen().Firma.Name;

    /// <summary>Berichtsfenster zeigen; die Drucken-Schaltung fragt nach dem Ziel.</summary>
    public static void Zeigen(Window besitzer, string titel, string text, string? hinweis = null)
        => Hilfen.TextZeigen(besitzer, titel, text, w => Drucken(w, titel, text), hinweis);

    public static void Drucken(Window besitzer, string titel, string text)
    {
        // The receipt-printer button is only offered when a printer name is configured; otherwise
        // the Windows option becomes the primary button.
        var hatBondrucker = !string.IsNullOrWhiteSpace(K.Stamm.BelegEinstellungen().DruckerName);
        string? ziel = null;

        var frage = new StackPanel { Margin = new Thickness(16) };
        frage.Children.Add(Dialog.Titel("Wo soll der Bericht gedruckt werden?", 20));
        var fenster = Dialog.Fenster(besitzer, "Drucken", frage, 480);
        var auswahl = new System.Windows.Controls.Primitives.UniformGrid { Columns = 1 };
        if (hatBondrucker)
            auswahl.Children.Add(Dialog.Taste("Auf dem Bondrucker", (_, _) => { ziel = "Bondrucker"; fenster.Close(); }, haupt: true));
        auswahl.Children.Add(Dialog.Taste("Auf einem Windows-Drucker (A4 oder PDF) …", (_, _) => { ziel = "Windows-Drucker"; fenster.Close(); }, haupt: !hatBondrucker));
        var abbrechen = Dialog.Taste("Abbrechen", (_, _) => fenster.Close());
        abbrechen.IsCancel = true;
        auswahl.Children.Add(abbrechen);
        frage.Children.Add(auswahl);
        fenster.ShowDialog();
        // Cancel, Escape or closing the window leaves ziel unset, so nothing is printed or
        // journaled.
        if (ziel is null) return;

        // A failed or cancelled Windows print returns before the journal entry, while the
        // receipt-printer path is always journaled.
        if (ziel == "Bondrucker")
            Bondrucker.TextDrucken(besitzer, text, false);
        else if (!Hilfen.Versuchen(besitzer,
                () => WindowsDruck.MitDialog(besitzer,
                    text.Split('\n').Select(z => new DruckZeile(DruckArt.Normal, z.TrimEnd('\r'))).ToList(),
                    titel)))
            return;
        // Anzeige is null when nobody is signed in.
        K.Journal.Schreiben("BerichtGedruckt", new { titel, ziel }, K.Angemeldet?.Anzeige);
    }

    /// <summary>Zeitpunkt des Tagesbeginns (00:00 Uhr in der Zeitzone der Kasse) in UTC.</summary>
    public static DateTimeOffset TagesbeginnUtc(DateTime tag)
    {
        // The kind is dropped: a local date (DateTime.Today) with the till's offset would throw
        // when the till's time zone differs from the machine's.
        var lokal = DateTime.SpecifyKind(tag.Date, DateTimeKind.Unspecified);
        // The offset is looked up for the local midnight itself, so on a day when daylight saving
        // changes the result follows the offset in force at 00:00, not at the time of the call.
        return new DateTimeOffset(lokal, K.Zeitzone.GetUtcOffset(lokal)).ToUniversalTime();
    }
}

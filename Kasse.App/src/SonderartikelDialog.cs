using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Steuer;
using Kasse.Core.Verkauf;

namespace Kasse.App;

/// <summary>Sonderartikel: Text, Preis und Steuer werden an der Kasse eingegeben.</summary>
internal static class SonderartikelDialog
{
    /// <summary>Die Eingabe des Sonderartikels.</summary>
    public sealed record Eingabe(string Text, long PreisCent, Steuerkategorie Kategorie);

    private static readonly (Steuerkategorie Kategorie, string Text)[] Steuern =
    [
        (Steuerkategorie.Allgemein, "19 %"),
        (Steuerkategorie.Ermaessigt, "7 %"),
        (Steuerkategorie.NullOderNichtSteuerbar, "0 % / nicht steuerbar"),
    ];

    /// <param name="vorschlag">Vorbelegter Preis, etwa der schon eingetippte Betrag.</param>
    public static Eingabe? Zeigen(Window besitzer, string vorschlag, KassenEinstellungen e)
    {
        var text = Dialog.Feld("Sonderartikel", 20);
        var preis = Dialog.Feld(vorschlag);
        var steuer = new ComboBox { FontSize = 18, MinHeight = 40, Margin = new Thickness(0, 4, 0, 8) };
        foreach (var s in Steuern) steuer.Items.Add(s.Text);
        steuer.SelectedIndex = 0;
        var stapel = new StackPanel { Margin = new Thickness(16) };
        stapel.Children.Add(Dialog.Titel("Sonderartikel"));
        stapel.Children.Add(new TextBlock { Text = "Text", FontSize = 15 });
        stapel.Children.Add(text);
        stapel.Children.Add(new TextBlock { Text = e.BetragInCent ? "Preis (ohne Komma in Cent)" : "Preis in Euro", FontSize = 15 });
        stapel.Children.Add(preis);
        stapel.Children.Add(new TextBlock { Text = "Steuer", FontSize = 15 });
        stapel.Children.Add(steuer);
        var fenster = Dialog.Fenster(besitzer, "Sonderartikel", stapel, 520);
        Eingabe? ergebnis = null;
        var reihe = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        var abbrechen = Dialog.Taste("Abbrechen", (_, _) => fenster.Close());
        abbrechen.IsCancel = true;
        var ok = Dialog.Taste("Buchen", (_, _) => Hilfen.Versuchen(fenster, () =>
        {
            if (string.IsNullOrWhiteSpace(text.Text)) throw new ArgumentException("Bitte einen Text eingeben.");
            var cent = e.BetragLesen(preis.Text);
            if (cent <= 0) throw new ArgumentException("Der Preis muss größer als 0 sein.");
            ergebnis = new Eingabe(text.Text.Trim(), cent, Steuern[Math.Max(0, steuer.SelectedIndex)].Kategorie);
            fenster.Close();
        }), haupt: true);
        ok.IsDefault = true;
        reihe.Children.Add(abbrechen);
        reihe.Children.Add(ok);
        stapel.Children.Add(reihe);
        // Mit Preisvorschlag geht es gleich zum Text, sonst zum Preis.
        fenster.Loaded += (_, _) => { var f = vorschlag.Length > 0 ? text : preis; f.Focus(); f.SelectAll(); };
        fenster.ShowDialog();
        return ergebnis;
    }
}

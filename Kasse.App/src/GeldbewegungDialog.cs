using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Geldbewegung ohne Verkauf: Art, Betrag und Grund; Abgänge werden negativ.</summary>
internal static class GeldbewegungDialog
{
    /// <summary>Die erfasste Bewegung; <see cref="BetragCent"/> ist bei Abgängen negativ.</summary>
    public sealed record Ergebnis(GvTyp Typ, long BetragCent, string Text);

    // Nur Arten, die VorgangService.Geldbewegung annimmt; die ersten drei entsprechen der Vorauswahl.
    private static readonly (GvTyp Typ, string Text, int Vorzeichen)[] Arten =
    [
        (GvTyp.Anfangsbestand, "Wechselgeld-Einlage", 1),
        (GvTyp.Geldtransit, "Entnahme zur Bank", -1),
        (GvTyp.Einzahlung, "Einzahlung", 1),
        (GvTyp.Auszahlung, "Auszahlung", -1),
        (GvTyp.Privateinlage, "Privateinlage", 1),
        (GvTyp.Privatentnahme, "Privatentnahme", -1),
        (GvTyp.TrinkgeldAN, "Trinkgeld an Personal ausgezahlt", -1),
    ];

    /// <param name="vorauswahl">0 Wechselgeld-Einlage, 1 Entnahme zur Bank, 2 Ein-/Auszahlung.</param>
    public static Ergebnis? Zeigen(Window besitzer, int vorauswahl)
    {
        var art = new ComboBox { FontSize = 18, MinHeight = 40, Margin = new Thickness(0, 4, 0, 8) };
        foreach (var a in Arten) art.Items.Add(a.Text);
        art.SelectedIndex = Math.Clamp(vorauswahl, 0, Arten.Length - 1);
        var betrag = Dialog.Feld();
        var grund = Dialog.Feld("", 18);
        var stapel = new StackPanel { Margin = new Thickness(16) };
        stapel.Children.Add(Dialog.Titel("Geldbewegung"));
        stapel.Children.Add(art);
        stapel.Children.Add(new TextBlock { Text = "Betrag in Euro", FontSize = 15 });
        stapel.Children.Add(betrag);
        stapel.Children.Add(new TextBlock { Text = "Grund (leer = die Art)", FontSize = 15 });
        stapel.Children.Add(grund);
        var fenster = Dialog.Fenster(besitzer, "Geldbewegung", stapel, 520);
        Ergebnis? ergebnis = null;
        var reihe = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        var abbrechen = Dialog.Taste("Abbrechen", (_, _) => fenster.Close());
        abbrechen.IsCancel = true;
        var ok = Dialog.Taste("Buchen", (_, _) => Hilfen.Versuchen(fenster, () =>
        {
            var a = Arten[Math.Max(0, art.SelectedIndex)];
            var cent = Hilfen.CentLesen(betrag.Text, "Betrag");
            if (cent <= 0) throw new ArgumentException("Bitte einen Betrag über 0 eingeben.");
            ergebnis = new Ergebnis(a.Typ, a.Vorzeichen * cent, grund.Text.Trim().Length > 0 ? grund.Text.Trim() : a.Text);
            fenster.Close();
        }), haupt: true);
        ok.IsDefault = true;
        reihe.Children.Add(abbrechen);
        reihe.Children.Add(ok);
        stapel.Children.Add(reihe);
        fenster.Loaded += (_, _) => betrag.Focus();
        fenster.ShowDialog();
        return ergebnis;
    }
}

/*
 * Collects how many returned deposit items of each kind were taken back, in a modal window, and
 * reports the kinds with their counts. Zeigen rejects an empty kind list, builds the window and
 * returns Ergebnis only when the dialog closes with true. The constructor lays out one grid row
 * per kind with minus, count, plus and plus-ten buttons. Every button goes through Aendern, which
 * keeps the counts, their labels and the running total in step. The arrays share their indexes
 * with the kind list.
 */
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Geld;
using Kasse.Core.Verkauf;

namespace Kasse.App;

/// <summary>
/// Leergut annehmen: Anzahl je Sorte erfassen, die Summe wird laufend angezeigt.
/// </summary>
public sealed class LeergutMaske : Window
{
    private readonly IReadOnlyList<Leergutsorte> _sorten;
    /// <summary>
    /// One count per kind, at the same index as in _sorten. Counts start at zero and never drop
    /// below it.
    /// </summary>
    private readonly int[] _anzahl;
    /// <summary>
    /// The count label of each row, updated by Aendern at the same index.
    /// </summary>
    private readonly TextBlock[] _felder;
    private readonly TextBlock _summe;

    /// <summary>Die gewählten Sorten mit Stückzahl — leer, wenn abgebrochen wurde.</summary>
    public IReadOnlyList<(Leergutsorte Sorte, int Anzahl)> Ergebnis { get; private set; } = [];

    /// <summary>
    /// Private, so the window is only reached through Zeigen, which guarantees at least one kind.
    /// </summary>
    private LeergutMaske(IReadOnlyList<Leergutsorte> sorten)
    {
        _sorten = sorten;
        _anzahl = new int[sorten.Count];
        _felder = new TextBlock[sorten.Count];

        Title = "Leergut annehmen";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("FensterStil");

        var raster = new Grid { Margin = new Thickness(16) };
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Column 0 stretches for the kind label. The four auto columns hold minus, count, plus and
        // +10.
        foreach (var _ in Enumerable.Range(0, 4))
            raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        for (var k = 0; k < sorten.Count; k++)
        {
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A C# for loop has one k for all iterations, so the button lambdas capture this
            // per-row copy. Without it, every button would see k equal to sorten.Count and index
            // past the arrays.
            var z = k;
            Setzen(raster, new TextBlock { Text = $"{sorten[k].Text}  ({Betrag.AlsAnzeige(sorten[k].Cent)} €)",
                FontSize = 18, VerticalAlignment = VerticalAlignment.Center }, z, 0);
            Setzen(raster, Taste("−", () => Aendern(z, -1)), z, 1);
            _felder[k] = new TextBlock { Text = "0", FontSize = 22, Width = 60,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Setzen(raster, _felder[k], z, 2);
            Setzen(raster, Taste("+", () => Aendern(z, 1)), z, 3);
            Setzen(raster, Taste("+10", () => Aendern(z, 10)), z, 4);
        }

        _summe = new TextBlock { FontSize = 22, Margin = new Thickness(0, 10, 0, 12) };

        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var ok = new Button { Content = "Leergut buchen", IsDefault = true, MinWidth = 160, Height = 48,
            Margin = new Thickness(0, 0, 8, 0), Style = (Style)Application.Current.FindResource("HauptTaste") };
        ok.Click += (_, _) =>
        {
            // Keeps only kinds with a count above zero. For example, counts 3, 0 and 1 give two
            // entries.
            Ergebnis = sorten.Select((s, i) => (s, _anzahl[i])).Where(x => x.Item2 > 0).ToList();
            // Setting DialogResult closes the window. With nothing counted it is false, so Zeigen
            // returns null just as it does on cancel.
            DialogResult = Ergebnis.Count > 0;
        };
        // IsCancel closes the dialog with false on click or Escape, leaving Ergebnis empty.
        var abbruch = new Button { Content = "Abbrechen", IsCancel = true, MinWidth = 120, Height = 48 };
        knoepfe.Children.Add(ok);
        knoepfe.Children.Add(abbruch);

        var rumpf = new StackPanel { Margin = new Thickness(0, 0, 16, 16) };
        rumpf.Children.Add(raster);
        rumpf.Children.Add(_summe);
        rumpf.Children.Add(knoepfe);
        // Beyond 760 units of height, long kind lists scroll instead of growing the window.
        Content = new ScrollViewer { Content = rumpf, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 760 };
        // A zero change on row 0 fills the total line before the first click.
        Aendern(0, 0);
    }

    private static Button Taste(string text, Action klick)
    {
        var b = new Button { Content = text, Width = 64, Height = 48, FontSize = 20, Margin = new Thickness(4) };
        b.Click += (_, _) => klick();
        return b;
    }

    private static void Setzen(Grid g, UIElement e, int zeile, int spalte)
    {
        Grid.SetRow(e, zeile);
        Grid.SetColumn(e, spalte);
        g.Children.Add(e);
    }

    /// <summary>
    /// Applies delta to one row and then recomputes the total over all rows. For example, kinds at
    /// 25 and 8 cent with counts 2 and 10 give 50 + 80 = 130 cent.
    /// </summary>
    private void Aendern(int i, int delta)
    {
        if (_sorten.Count == 0)
            return;
        // Clamps at zero, so minus on a count of 0 leaves it at 0.
        _anzahl[i] = Math.Max(0, _anzahl[i] + delta);
        _felder[i].Text = _anzahl[i].ToString();
        var cent = Enumerable.Range(0, _sorten.Count).Sum(k => _sorten[k].Cent * _anzahl[k]);
        _summe.Text = $"Leergut gesamt: {Betrag.AlsAnzeige(cent)} €";
    }

    /// <summary>Die Maske zeigen — null, wenn abgebrochen wurde.</summary>
    public static IReadOnlyList<(Leergutsorte Sorte, int Anzahl)>? Zeigen(Window besitzer, IReadOnlyList<Leergutsorte> sorten)
    {
        // The caller has to handle this exception when no kinds are configured.
        if (sorten.Count == 0)
            throw new InvalidOperationException("Es sind keine Leergutsorten eingerichtet (Einstellungen → Kassenbetrieb).");
        var m = new LeergutMaske(sorten) { Owner = besitzer };
        // ShowDialog returns bool?. Only true yields the counts, while false or null gives null.
        return m.ShowDialog() == true ? m.Ergebnis : null;
    }
}

/*
 * Lets the operator look up a past receipt by number and enter how much of each line to take back.
 * Searching rebuilds one row per line returned by `Kassiervorgang.Rueckgabefaehig`, each with a
 * quantity box limited to what can still be returned. "Zurückgeben" checks every box and returns
 * the receipt with the nonzero quantities. A prefilled number triggers the search as soon as the
 * window loads.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Rückgabe über die Bonnummer: Nr des Kassenbons eingeben, die
/// noch rückgabefähigen Artikel angezeigt, die zurückzunehmenden Mengen ändern.
/// </summary>
internal static class RueckgabeDialog
{
    /// <summary>Bon + Mengen (Position, Menge) oder null bei Abbruch/keiner Rückgabe.</summary>
    public static (Vorgang Bon, List<(int PosNr, decimal Menge)> Mengen)? Zeigen(
        Window besitzer, Kassiervorgang k, string vorbelegung)
    {
        (Vorgang Bon, List<(int PosNr, decimal Menge)> Mengen)? ergebnis = null;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel("Rückgabe über die Bonnummer", 20));
        var zeile = new DockPanel();
        var suchen = new Button { Content = "Beleg suchen", MinHeight = 48 };
        DockPanel.SetDock(suchen, Dock.Right);
        var nrFeld = Dialog.Feld(vorbelegung, 26);
        zeile.Children.Add(suchen);
        zeile.Children.Add(nrFeld);
        panel.Children.Add(new TextBlock { Text = "Bonnummer (steht oben auf dem Kassenbon)" });
        panel.Children.Add(zeile);

        var liste = new StackPanel();
        panel.Children.Add(new ScrollViewer
        {
            Content = liste,
            MaxHeight = 420,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var hinweis = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        panel.Children.Add(hinweis);

        var f = Dialog.Fenster(besitzer, "Rückgabe", panel, 760);

        Vorgang? bon = null;
        var felder = new List<(int PosNr, TextBox Feld, decimal NochMoeglich)>();

        // Each search first clears the rows, the collected fields, the found receipt and the hint,
        // so nothing from an earlier search survives.
        void Suchen()
        {
            liste.Children.Clear();
            felder.Clear();
            bon = null;
            hinweis.Text = "";
            // The number is trimmed and must parse as a whole number; otherwise a hint appears and
            // no lookup is made.
            if (!long.TryParse(nrFeld.Text.Trim(), out var nr))
            {
                hinweis.Text = "Bitte eine Bonnummer eingeben.";
                return;
            }
            bon = k.BonSuchen(nr);
            if (bon is null)
            {
                hinweis.Text = $"Bon {nr} wurde nicht gefunden.";
                return;
            }
            try
            {
                foreach (var z in k.Rueckgabefaehig(bon))
                {
                    var reihe = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    // Lines with nothing left to return are still listed and collected, but their
                    // box is disabled and keeps "0".
                    var feld = new TextBox
                    {
                        Width = 80,
                        FontSize = 18,
                        Text = "0",
                        TextAlignment = TextAlignment.Center,
                        IsEnabled = z.NochMoeglich > 0m,
                    };
                    var alle = new Button { Content = "alle", MinWidth = 60, IsEnabled = z.NochMoeglich > 0m };
                    // "alle" fills in the remaining quantity, for example 2.5 shown as "2,5" under
                    // a German UI culture.
                    alle.Click += (_, _) => feld.Text = z.NochMoeglich.ToString("0.###");
                    DockPanel.SetDock(feld, Dock.Right);
                    DockPanel.SetDock(alle, Dock.Right);
                    reihe.Children.Add(feld);
                    reihe.Children.Add(alle);
                    reihe.Children.Add(new TextBlock
                    {
                        Text = $"{z.Position.Text}   {z.Verkauft:0.###} × {Dialog.Euro(z.EinzelpreisNachRabattCent)}   (noch {z.NochMoeglich:0.###})",
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 16,
                        TextWrapping = TextWrapping.Wrap,
                    });
                    liste.Children.Add(reihe);
                    felder.Add((z.Position.PosNr, feld, z.NochMoeglich));
                }
                // An empty list after a successful lookup means the receipt exists but has no
                // returnable lines.
                hinweis.Text = felder.Count == 0
                    ? "Auf diesem Beleg gibt es keine Artikel, die zurückgegeben werden können."
                    : $"Bon {bon.BonNr} vom {bon.AbgeschlossenUtc:dd.MM.yyyy}. Mengen eintragen und „Zurückgeben“ drücken. Es gilt der damals bezahlte Preis.";
            }
            catch (InvalidOperationException ex)
            {
                // Die Rückgabe-Zeile zeigt nur einen Hinweis, keine technische Ausnahme.
                hinweis.Text = ex.Message;
                // Clearing `bon` makes the "Zurückgeben" button ignore the click after a failed
                // lookup.
                bon = null;
            }
        }

        suchen.Click += (_, _) => Suchen();
        // Enter in the number field searches like the button. Marking the key as handled stops
        // further processing of it.
        nrFeld.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Suchen();
                e.Handled = true;
            }
        };

        var knoepfe = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        knoepfe.Children.Add(Dialog.Taste("Zurückgeben", (_, _) =>
        {
            // Without a found receipt the button has no effect.
            if (bon is null) return;
            var mengen = new List<(int, decimal)>();
            foreach (var (pos, feld, noch) in felder)
            {
                // Each box must hold a number from 0 up to the remaining quantity. The first bad
                // value stops the whole return with a hint; disabled boxes hold "0" and pass.
                if (!decimal.TryParse(feld.Text.Trim().Replace('.', ','), NumberStyles.Number,
                        CultureInfo.GetCultureInfo("de-DE"), out var menge) || menge < 0 || menge > noch)
                {
                    hinweis.Text = $"Menge „{feld.Text}“ ist ungültig (0 bis {noch:0.###}).";
                    return;
                }
                // Zero quantities are dropped, so only lines actually being returned reach the
                // caller.
                if (menge > 0m) mengen.Add((pos, menge));
            }
            // If every box is 0 the dialog stays open with a hint, rather than returning an empty
            // list.
            if (mengen.Count == 0)
            {
                hinweis.Text = "Bitte bei mindestens einer Zeile eine Menge eintragen.";
                return;
            }
            ergebnis = (bon, mengen);
            f.DialogResult = true;
        }, true, 18));
        var abbruch = Dialog.Taste("Abbrechen", (_, _) => f.DialogResult = false, false, 18);
        abbruch.IsCancel = true;
        knoepfe.Children.Add(abbruch);
        panel.Children.Add(knoepfe);

        f.Loaded += (_, _) =>
        {
            nrFeld.Focus();
            // A number handed in by the caller is looked up immediately, so the lines appear
            // without pressing search.
            if (nrFeld.Text.Length > 0) Suchen();
        };
        // The tuple is returned only when "Zurückgeben" closed the dialog; any other close gives
        // null.
        return f.ShowDialog() == true ? ergebnis : null;
    }
}

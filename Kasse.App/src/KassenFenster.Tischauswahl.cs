/*
 * Shows a modal list of tables for choosing one target table or, when mehrere is set, several
 * tables to merge. Each entry's number travels in the ListBoxItem's Tag and is read back on OK.
 * Only OK sets the result, so Abbrechen or closing the window returns null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Kasse.App;

/// <summary>
/// Auswahl-Dialog für Tische.
/// Der Auswahl-Dialog wird vom Inhalt aus geschlossen (Close), nicht mit DialogResult.
/// </summary>
public partial class KassenFenster
{
    /// <summary>Wählt einen oder, mit <paramref name="mehrere"/>, mehrere Tische aus.</summary>
    private IReadOnlyList<int>? WaehleTisch(IEnumerable<(int Nummer, string Anzeige)> eintraege, bool mehrere)
    {
        // null means cancelled, while an OK with nothing selected yields an empty list instead, so
        // the two cases differ.
        IReadOnlyList<int>? ergebnis = null;
        var f = new Window { Title = mehrere ? "Tische zusammenführen" : "Zieltisch wählen", Width = 380, Height = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = mehrere ? "Tische auswählen (Strg für mehrere):" : "Zieltisch wählen:", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        var liste = new System.Windows.Controls.ListBox { MinHeight = 220, Margin = new Thickness(0, 6, 0, 6), SelectionMode = mehrere ? System.Windows.Controls.SelectionMode.Multiple : System.Windows.Controls.SelectionMode.Single };
        foreach (var t in eintraege)
        {
            // Display text and number are kept together per item, and duplicate numbers are not
            // filtered, so they would appear twice in the result.
            liste.Items.Add(new System.Windows.Controls.ListBoxItem { Content = t.Anzeige, Tag = t.Nummer });
        }
        panel.Children.Add(liste);
        var reihe = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var ok = new System.Windows.Controls.Button { Content = "OK", MinWidth = 86, Height = 34, Margin = new Thickness(0, 6, 8, 0) };
        ok.Click += (_, _) =>
        {
            // The unboxing cast relies on every Tag holding an int, as set above, and in single
            // mode the list has at most one entry.
            ergebnis = liste.SelectedItems.Cast<System.Windows.Controls.ListBoxItem>().Select(i => (int)i.Tag!).ToList();
            f.Close();
        };
        var abbruch = new System.Windows.Controls.Button { Content = "Abbrechen", MinWidth = 86, Height = 34, Margin = new Thickness(0, 6, 0, 0) };
        abbruch.Click += (_, _) => f.Close();
        reihe.Children.Add(ok);
        reihe.Children.Add(abbruch);
        panel.Children.Add(reihe);
        f.Content = panel;
        f.ShowDialog();
        return ergebnis;
    }
}

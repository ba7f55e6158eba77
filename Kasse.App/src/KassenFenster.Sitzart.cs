/*
 * Shows a modal dialog asking how still-unassigned items should be split into lines and returns
 * the chosen key. Each of the three choice buttons stores its key through Waehlen and closes the
 * window. Abbrechen, or closing the window, leaves the result null.
 */
using System.Windows;

namespace Kasse.App;

/// <summary>
/// Abfrage der Sitzart (dieser Abschnitt).
/// </summary>
public partial class KassenFenster
{
    /// <summary>Fragt die Sitzart ab; <see langword="null"/> bei Abbruch.</summary>
    private string? Sitzart()
    {
        string? art = null;
        // Owner = this with CenterOwner centres the dialog over the till window and keeps it in
        // front of that window.
        var f = new Window { Title = "Zeilentrennung", Width = 340, Height = 260, WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Artikel sind noch unverteilt – wie sollen die Zeilen geführt werden?", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        var ziel = new System.Windows.Controls.TextBox { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(ziel);

        // Captures art, so the value set here is what the method returns once ShowDialog ends; for
        // example, clicking zeilen sets "zeilen" and closes the dialog.
        void Waehlen(string wert)
        {
            art = wert;
            f.Close();
        }

        var tisch = new System.Windows.Controls.Button { Content = "tisch → Tischgruppe (Hauptspeisen im Block 0)", Height = 34, Margin = new Thickness(0, 4, 0, 0) };
        tisch.Click += (_, _) => Waehlen("tisch");
        panel.Children.Add(tisch);
        var zeilen = new System.Windows.Controls.Button { Content = "zeilen → Einzelzeilen", Height = 34, Margin = new Thickness(0, 4, 0, 0) };
        zeilen.Click += (_, _) => Waehlen("zeilen");
        panel.Children.Add(zeilen);
        var gast = new System.Windows.Controls.Button { Content = "gast → Gäste getrennt", Height = 34, Margin = new Thickness(0, 4, 0, 0) };
        gast.Click += (_, _) => Waehlen("gast");
        panel.Children.Add(gast);

        var abbruch = new System.Windows.Controls.Button { Content = "Abbrechen", Height = 34, Margin = new Thickness(0, 8, 0, 0) };
        abbruch.Click += (_, _) =>
        {
            f.Close();
        };
        panel.Children.Add(abbruch);
        f.Loaded += (_, _) => ziel.Focus();
        f.Content = panel;
        // Blocks until f closes, and art is read only afterwards.
        f.ShowDialog();
        return art;
    }
}

/*
 * Asks the user to confirm quitting Kassova in a modal dialog built with the shared Dialog
 * helpers: a heading, a note about the automatic backup, and two buttons side by side. The result
 * is true only when Beenden sets DialogResult to true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Kasse.App;

internal static class BeendenAbfrage
    {
        public const string Titel = "Kassova beenden";

        public static bool Zeigen(Window? besitzer)
        {
            var panel = new StackPanel { Margin = new Thickness(24) };
            var fenster = Dialog.Fenster(besitzer, Titel, panel, 460);
            panel.Children.Add(Dialog.Titel("Möchten Sie Kassova wirklich beenden?", 20));
            panel.Children.Add(new TextBlock
            {
                Text = "Beim Beenden wird automatisch eine Datensicherung gespeichert.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15,
                Margin = new Thickness(0, 0, 0, 20)
            });
            var reihe = new UniformGrid { Columns = 2 };
            var beenden = Dialog.Taste("Beenden", (_, _) => fenster.DialogResult = true, true, 18);
            beenden.Margin = new Thickness(0, 0, 6, 0);
            var abbrechen = Dialog.Taste("Abbrechen", (_, _) => fenster.DialogResult = false, false, 18);
            abbrechen.Margin = new Thickness(6, 0, 0, 0);
            // Abbrechen is both default and cancel, so Enter and Escape both decline, and a stray
            // key press does not quit.
            abbrechen.IsDefault = true;
            abbrechen.IsCancel = true;
            reihe.Children.Add(beenden);
            reihe.Children.Add(abbrechen);
            panel.Children.Add(reihe);
            // Focus is set once the window has loaded, so the keyboard starts on the declining
            // button.
            fenster.Loaded += (_, _) => abbrechen.Focus();
            // ShowDialog returns a nullable bool, and closing the window another way gives false,
            // so only Beenden counts as confirmation.
            return fenster.ShowDialog() == true;
        }
    }

/*
 * Builds a fixed-width settings window for receiving online orders. It seeds two checkboxes from
 * the stored settings, shows the addresses this PC can be reached at, lists the paired devices and
 * hands out pairing codes. Saving stores a freshly read copy of the settings with only the two
 * checkbox values replaced, then refreshes BestellEmpfang and the status line. While the window is
 * open it listens on K.Bestellungen.Geaendert to show a completed pairing, and it removes that
 * handler when it closes.
 */
using System;
using System.Linq;
using Kasse.Core.Bestellannahme;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Kasse.App;

/// <summary>
/// Einrichtung des Bestellempfangs am Kassen-PC: Schalter und die Koppelung
/// des Bestellprogramms.
/// </summary>
internal sealed class BestellannahmeEinstellungenFenster : Window
{
    /// <summary>
    /// Reads KassenKontext.Aktuell on every access instead of keeping a copy in the window.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    private readonly StackPanel _geraete = new();
    /// <summary>
    /// Shows the pairing code in large type. It stays empty until "Kopplungscode" is pressed and is
    /// cleared again once a pairing is reported.
    /// </summary>
    private readonly TextBlock _code = new()
    {
        FontSize = 40,
        FontWeight = FontWeights.Bold,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 8, 0, 0)
    };
    /// <summary>
    /// StatusZeigen, the pairing button and BeiAenderung all write this line, and whichever runs
    /// last decides its text and colour.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 8)
    };

    public BestellannahmeEinstellungenFenster()
    {
        Title = "Dalvorio – Online-Bestellungen empfangen";
        Width = 700;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)Application.Current.FindResource("FensterStil");

        // This copy only seeds the checkboxes. Save reads the settings again, so other fields such
        // as Geraete, changed while the window was open, are kept as they are stored at that
        // moment.
        var einstellungen = K.Bestellungen.Einstellungen();
        var rumpf = new StackPanel { Margin = new Thickness(24) };
        rumpf.Children.Add(Dialog.Titel("Online-Bestellungen empfangen", 22));
        rumpf.Children.Add(new TextBlock
        {
            Text = "Das Bestellprogramm (Windows-App von lieferportal.example) schickt "
                   + "erledigte Bestellungen über das Laden-Netz an Dalvorio. Online "
                   + "bezahlte und vom Fahrer kassierte Bestellungen bucht Dalvorio "
                   + "automatisch mit TSE. Zahlt der Gast im Laden, wartet die "
                   + "Bestellung unter Kasse → Online-Bestellungen, bis Sie „Bar“ oder "
                   + "„Karte“ wählen.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var aktiv = new CheckBox
        {
            Content = "Online-Bestellungen annehmen",
            IsChecked = einstellungen.Aktiv,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var drucken = new CheckBox
        {
            Content = "Für automatisch gebuchte Bestellungen einen Kassenbon drucken",
            IsChecked = einstellungen.BonDrucken,
            FontSize = 16,
            Margin = new Thickness(0, 0, 0, 12)
        };
        rumpf.Children.Add(aktiv);
        rumpf.Children.Add(drucken);

        // Die Adressen, unter denen dieser PC für Bestellprogramme erreichbar ist.
        var adressen = BestellEmpfang.Adressen();
        rumpf.Children.Add(new TextBlock
        {
            Text = "Im Bestellprogramm unter ⚙ Einstellungen → Dalvorio eintragen:\n"
                   + "Adresse: "
                   + (adressen.Count == 0
                       ? "(keine Netzwerkverbindung)"
                       : string.Join("  oder  ", adressen))
                   + "\nLäuft das Bestellprogramm auf diesem PC, genügt „Dieser PC“.",
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        rumpf.Children.Add(Dialog.Titel("Gekoppelte Bestellprogramme", 17));
        rumpf.Children.Add(_geraete);

        rumpf.Children.Add(_code);
        rumpf.Children.Add(_status);

        var leiste = new Grid();
        // Makes five columns. Indices 0, 2 and 4 share the width equally, while 1 and 3 are
        // 12-unit gaps. The pairing button has no Grid.SetColumn call and therefore sits in column
        // 0.
        for (var i = 0; i < 5; i++)
        {
            leiste.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i % 2 == 1
                    ? new GridLength(12)
                    : new GridLength(1, GridUnitType.Star)
            });
        }
        var kopplung = Dialog.Taste("Kopplungscode", (_, _) =>
        {
            var code = K.Bestellungen.KopplungscodeErzeugen();
            BestellEmpfang.Aktualisieren();
            // Splits the code after its third character for readability. For example, "123456" is
            // shown as "123 456".
            _code.Text = code[..3] + " " + code[3..];
            _status.Text = "Diesen Code im Bestellprogramm eingeben. "
                           + "Er gilt 10 Minuten und nur einmal.";
            _status.Foreground = (Brush)FindResource("Text");
        }, haupt: false, schrift: 18);
        var speichern = Dialog.Taste("Speichern", (_, _) =>
        {
            // A checkbox value of null counts as false because of "== true". If Versuchen reports
            // failure, the handler returns before the receiver refresh, the status update and the
            // confirmation.
            if (!Hilfen.Versuchen(this, () => K.Bestellungen.EinstellungenSpeichern(
                    K.Bestellungen.Einstellungen() with
                    {
                        Aktiv = aktiv.IsChecked == true,
                        BonDrucken = drucken.IsChecked == true
                    }, K.Angemeldet)))
            {
                return;
            }
            BestellEmpfang.Aktualisieren();
            StatusZeigen();
            Rueckmeldung.Zeigen(this);
        });
        var zu = Dialog.Taste("Schließen", (_, _) => Close(), haupt: false, schrift: 18);
        Grid.SetColumn(speichern, 2);
        Grid.SetColumn(zu, 4);
        leiste.Children.Add(kopplung);
        leiste.Children.Add(speichern);
        leiste.Children.Add(zu);
        rumpf.Children.Add(leiste);
        Content = rumpf;

        GeraeteZeigen();
        StatusZeigen();

        // Sobald das Bestellprogramm die Koppelung abschließt, soll das der
        // Inhaber hier als Erfolg sehen statt zu raten, ob es geklappt hat.
        K.Bestellungen.Geaendert += BeiAenderung;
        // Unsubscribing lets the shared context stop calling into a closed window. The receiver is
        // refreshed once more so that it picks up anything changed here.
        Closed += (_, _) =>
        {
            K.Bestellungen.Geaendert -= BeiAenderung;
            BestellEmpfang.Aktualisieren();
        };
    }

    /// <summary>
    /// Geaendert passes an order for an incoming order and null otherwise. Every null event,
    /// whatever caused it, shows the pairing-success text and rebuilds the device list.
    /// </summary>
    private void BeiAenderung(EingegangeneBestellung? b)
    {
        if (b is not null)
        {
            return; // eine Bestellung, keine Einstellung
        }
        _code.Text = "";
        _status.Text = "✓  Das Bestellprogramm ist gekoppelt. Erledigte "
                       + "Bestellungen kommen ab jetzt in Dalvorio an.";
        _status.Foreground = (Brush)FindResource("Gut");
        GeraeteZeigen();
    }

    private void GeraeteZeigen()
    {
        // Rebuilds the list from scratch using the stored settings. If there are no devices, only
        // the hint is added and the loop does nothing.
        _geraete.Children.Clear();
        var geraete = K.Bestellungen.Einstellungen().Geraete;
        if (geraete.Count == 0)
        {
            _geraete.Children.Add(new TextBlock
            {
                Text = "Noch keins. Drücken Sie „Kopplungscode“.",
                FontSize = 15
            });
        }
        foreach (var g in geraete)
        {
            var zeile = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var entfernen = new Button
            {
                Content = "Entfernen",
                Padding = new Thickness(10, 2, 10, 2)
            };
            entfernen.Click += (_, _) =>
            {
                // Only "Yes" continues. Any other answer leaves the device paired.
                if (MessageBox.Show(this, $"„{g.Name}“ entkoppeln? Es kann dann "
                        + "keine Bestellungen mehr senden.", "Entfernen",
                        MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    return;
                }
                // The result of Versuchen is ignored here, so the list is rebuilt whether or not
                // unpairing succeeded.
                Hilfen.Versuchen(this, () => K.Bestellungen.Entkoppeln(
                    g.SchluesselHash, K.Angemeldet));
                GeraeteZeigen();
            };
            DockPanel.SetDock(entfernen, Dock.Right);
            zeile.Children.Add(entfernen);
            zeile.Children.Add(new TextBlock
            {
                Text = $"{g.Name}  (seit {TimeZoneInfo.ConvertTime(g.GekoppeltUtc, K.Zeitzone):dd.MM.yyyy})",
                FontSize = 15,
                VerticalAlignment = VerticalAlignment.Center
            });
            _geraete.Children.Add(zeile);
        }
    }

    private void StatusZeigen()
    {
        // The checks run in a fixed order. A receiver error is shown only while the receiver is
        // not running, then a switched-off setting is reported, and otherwise the PC is shown as
        // ready.
        var fehler = BestellEmpfang.Fehler;
        if (fehler is not null && !BestellEmpfang.Laeuft)
        {
            _status.Text = fehler;
            _status.Foreground = (Brush)FindResource("Schlecht");
            return;
        }
        if (!K.Bestellungen.Einstellungen().Aktiv)
        {
            _status.Text = "Der Empfang ist ausgeschaltet.";
            _status.Foreground = (Brush)FindResource("Schlecht");
            return;
        }
        _status.Text = "✓  Dalvorio ist empfangsbereit.";
        _status.Foreground = (Brush)FindResource("Gut");
    }
}

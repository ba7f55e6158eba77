/*
 * Shows, after a sale, the QR code and address handed in by the caller, and reports whether that
 * receipt reached the server. On Loaded, StatusVerfolgen awaits the transfer task kept for this
 * receipt id and writes the outcome into _status. Nothing waits on this window: "Fertig", Escape
 * and Enter just close it. "Lieber auf Papier" closes it first and then runs the caller's print
 * callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.EBon;

namespace Kasse.App;

/// <summary>
/// Zeigt nach einem E-Bon-Verkauf den QR-Code der Empfangsseite.
/// Der Kassiervorgang ist zu diesem Zeitpunkt schon vollständig abgeschlossen
/// (Zahlung verbucht, Belegnummer fest). Das Fenster blockiert nichts –
/// es zeigt nur an, ob der Bon beim Server angekommen ist.
/// </summary>
internal sealed class EBonFenster : Window
{
    /// <summary>
    /// Kept as a field rather than a local because StatusVerfolgen updates it after the constructor
    /// has returned.
    /// </summary>
    private readonly TextBlock _status = new()
    {
        FontSize = 18, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0), TextAlignment = TextAlignment.Center,
    };

    public EBonFenster(Window besitzer, EBonDaten d, string adresse, ImageSource bild, Action aufPapier)
    {
        Title = "E-Bon";
        Owner = besitzer;
        Width = 620;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)Application.Current.FindResource("FensterStil");

        var sp = new StackPanel { Margin = new Thickness(24) };

        sp.Children.Add(Dialog.Titel($"E-Bon zu Bon {d.BonNr}", 22));
        sp.Children.Add(new TextBlock
        {
            Text = "Bitte mit der Handykamera scannen. Der Beleg öffnet sich im Browser " +
                   "und lässt sich als PDF speichern.",
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var rahmen = new Border
        {
            BorderBrush = (Brush)FindResource("Text"),
            BorderThickness = new Thickness(2),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(8),
            Child = new Image { Source = bild, Width = 340, Height = 340, Stretch = Stretch.Uniform },
        };
        // Nearest-neighbour scaling keeps the code's module edges hard when the bitmap is
        // stretched to 340 pixels, instead of blurring them.
        RenderOptions.SetBitmapScalingMode(rahmen.Child, BitmapScalingMode.NearestNeighbor); // scharfe Waben
        sp.Children.Add(rahmen);

        sp.Children.Add(new TextBlock
        {
            Text = adresse, FontSize = 12, Foreground = (Brush)FindResource("Rand"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0),
        });

        sp.Children.Add(_status);

        var knoepfe = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        knoepfe.ColumnDefinitions.Add(new ColumnDefinition());

        // The window is closed before aufPapier runs, so whatever the callback opens is not
        // stacked under this dialog.
        var papier = Dialog.Taste("Lieber auf Papier", (_, _) => { Close(); aufPapier(); }, false, 18);
        var fertig = Dialog.Taste("Fertig", (_, _) => Close(), true, 18);
        Grid.SetColumn(fertig, 2);
        knoepfe.Children.Add(papier);
        knoepfe.Children.Add(fertig);
        sp.Children.Add(knoepfe);

        Content = sp;

        // Enter closes just like Escape, matching "Fertig"; neither key takes the paper route.
        KeyDown += (_, e) => { if (e.Key is System.Windows.Input.Key.Escape or System.Windows.Input.Key.Enter) Close(); };
        // Tracking starts only once the window is shown, so the status line is visible before the
        // await begins.
        Loaded += async (_, _) => await StatusVerfolgen(d.Id);
    }

    /// <summary>
    /// Die Belegübertragung läuft im Hintergrund (Versand-Warteschlange).
    /// Hier nur anzeigen, damit der Kassenmitarbeiter sieht, dass es geklappt hat.
    /// </summary>
    private async Task StatusVerfolgen(string id)
    {
        _status.Text = "Wird übertragen …";
        _status.Foreground = (Brush)FindResource("Text");

        // A null task means no transfer is known for this id; it is counted as already
        // transferred.
        var uebertragung = EBonKasse.Uebertragung(id);
        var ergebnis = uebertragung == null ? EBonErgebnis.Uebertragen : await uebertragung;
        // If the window is no longer loaded, for example because it was closed during the await,
        // the result is dropped instead of written into a dead window.
        if (!IsLoaded) return;

        switch (ergebnis)
        {
            case EBonErgebnis.Uebertragen:
                _status.Text = "✓  Der E-Bon ist bereit.";
                _status.Foreground = (Brush)FindResource("Gut");
                break;
            case EBonErgebnis.Warteschlange:
                // LetzterFehler may be null here, so a generic no-connection text is shown
                // instead.
                _status.Text = "Der E-Bon konnte gerade nicht übertragen werden " +
                               $"({EBonKasse.Versand.LetzterFehler ?? "keine Verbindung"})\n" +
                               "Der QR-Code gilt trotzdem: Dalvorio reicht den Bon nach, " +
                               "die Seite beim Kunden lädt sich von selbst neu. " +
                               "Möchte der Kunde nicht warten, drucken Sie den Bon bitte " +
                               "einfach aus.";
                _status.Foreground = (Brush)FindResource("Schlecht");
                break;
            // Catches every other result, meaning the server refused the receipt; printing it is
            // the only fallback offered.
            default:
                _status.Text = "Der E-Bon-Server hat den Bon nicht angenommen. Bitte den Bon " +
                               $"ausdrucken. ({EBonKasse.Versand.LetzterFehler})";
                _status.Foreground = (Brush)FindResource("Schlecht");
                break;
        }
    }
}

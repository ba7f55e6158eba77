/*
 * Runs a borderless customer-facing window and draws the state of the current or the last
 * completed transaction on it. All members are static and work on a single stored instance:
 * Oeffnen creates and shows it, Zeigen redraws it, EBonZeigen and EBonAusblenden lay a QR overlay
 * over it, and Schliessen closes it. Every method except Oeffnen does nothing while no window is
 * open, so Oeffnen has to run first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Die zweite Anzeige: das Kunden‑Display. Läuft als eigenes rahmenloses
/// Fenster auf dem zweiten Bildschirm rechts neben dem Kassenmonitor, oder –
/// ohne zweiten Bildschirm – als Testfenster auf dem Kassenbildschirm.
/// </summary>
public sealed class Kundendisplay : Window
{
    /// <summary>
    /// The one open display, or null. Schliessen resets it to null so that Oeffnen can create a
    /// fresh window later.
    /// </summary>
    private static Kundendisplay? _offen;

    private readonly ScrollViewer _liste;
    private readonly Grid _summenLeiste;
    private readonly StackPanel _zeilen = new();
    private readonly TextBlock _titel = new() { FontSize = 30, Foreground = Brushes.White };
    private readonly TextBlock _summe = new()
    {
        FontSize = 64, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
    };
    private readonly TextBlock _ruhe = new()
    {
        FontSize = 44, Foreground = Brushes.White,
        TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The e‑Bon overlay is added to the shared grid last, so it is drawn above the list and the
    /// idle text. It stays collapsed until EBonZeigen fills it.
    /// </summary>
    private readonly System.Windows.Controls.Border _ebon = new()
    {
        Visibility = System.Windows.Visibility.Collapsed,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
    };

    private Kundendisplay()
    {
        WindowStyle = System.Windows.WindowStyle.None;
        ResizeMode = System.Windows.ResizeMode.NoResize;
        ShowActivated = false;
        ShowInTaskbar = false;
        Topmost = true;
        Background = (Brush)Application.Current.FindResource("Text");

        // The window starts at the right edge of the primary screen and takes the remaining
        // virtual width, but at least 800. Example: primary 1920 and virtual 3200 give a width of
        // 1280; with no extra width the result is 800.
        Left = SystemParameters.PrimaryScreenWidth;
        Top = 0;
        Width = Math.Max(800, SystemParameters.VirtualScreenWidth
            - SystemParameters.PrimaryScreenWidth);
        Height = SystemParameters.VirtualScreenHeight;

        _liste = new ScrollViewer
        {
            Content = _zeilen,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Margin = new Thickness(24, 24, 24, 0),
        };

        // The bar has two equal star columns, with the title on the left and the right-aligned
        // total in column 1.
        _summenLeiste = new Grid { Background = (Brush)Application.Current.FindResource("Akzent") };
        _summenLeiste.ColumnDefinitions.Add(new ColumnDefinition());
        _summenLeiste.ColumnDefinitions.Add(new ColumnDefinition());
        _titel.Margin = new Thickness(24, 0, 0, 0);
        _titel.VerticalAlignment = VerticalAlignment.Center;
        _summe.Margin = new Thickness(0, 8, 24, 8);
        Grid.SetColumn(_summe, 1);
        _summenLeiste.Children.Add(_titel);
        _summenLeiste.Children.Add(_summe);

        var bereich = new DockPanel();
        // The bar is docked to the bottom before the list is added, so the list, as the last
        // child, fills the space above it.
        DockPanel.SetDock(_summenLeiste, Dock.Bottom);
        bereich.Children.Add(_summenLeiste);
        bereich.Children.Add(_liste);

        // Content, idle text and e‑Bon overlay share one grid cell. Visibility decides which layer
        // is seen.
        var gesamt = new Grid();
        gesamt.Children.Add(bereich);
        gesamt.Children.Add(_ruhe);
        gesamt.Children.Add(_ebon);
        Content = gesamt;
    }

    public static void Oeffnen(Window besitzer)
    {
        var einstellungen = KassenKontext.Aktuell.Stamm.KassenEinstellungen();
        // An early return when the display is disabled or already open, so repeated calls never
        // create a second window.
        if (!einstellungen.Kundendisplay || _offen is not null) return;

        // Ohne zweites Bild und ohne ausdrückliches Testfenster: kein Fenster –
        // ein kleines Daueranzeigefenster auf dem Kassenbildschirm ist niemandes Bedürfnis.
        if (SystemParameters.VirtualScreenWidth <= SystemParameters.PrimaryScreenWidth
            && !einstellungen.KundendisplayTestfenster) return;

        // The screen check is repeated here because the test window needs a different size and
        // position from the second-screen layout set in the constructor.
        _offen = new Kundendisplay();
        // Ohne zweites Bild liegt das Testfenster nicht rechts neben dem
        // Kassenbildschirm, sondern vorne links als 1024er-Fenster, nicht im Vordergrund fixiert.
        if (SystemParameters.VirtualScreenWidth <= SystemParameters.PrimaryScreenWidth)
        {
            _offen.Left = 40;
            _offen.Top = 40;
            _offen.Width = 1024;
            _offen.Height = 768;
            _offen.Topmost = false;
        }
        // The window is created with ShowActivated false and the owner is activated afterwards, so
        // keyboard input stays on the till window.
        _offen.Show();
        // Das aufrufende Fenster behält den Fokus.
        besitzer.Activate();
        // Starts with the idle screen, because both arguments are null.
        Zeigen(null, null);
    }

    public static void Schliessen()
    {
        _offen?.Close();
        _offen = null;
    }

    public static bool IstOffen => _offen is not null;

    /// <summary>Den e‑Bon als QR-Code auf dem Kundendisplay anzeigen, bis er mit
    /// <see cref="EBonAusblenden"/> oder dem nächsten Vorgang wieder ausgeblendet wird.</summary>
    public static void EBonZeigen(ImageSource qr)
    {
        var d = _offen;
        if (d is null) return;
        var bild = new System.Windows.Controls.Image
        {
            Source = qr,
            Width = 300,
            Height = 300,
        };
        // Nearest-neighbour scaling keeps the QR modules sharp-edged when the image is stretched
        // to 300 × 300.
        RenderOptions.SetBitmapScalingMode(bild, BitmapScalingMode.NearestNeighbor);
        var inhalt = new StackPanel();
        inhalt.Children.Add(new TextBlock
        {
            Text = "Ihr Beleg aufs Handy",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        inhalt.Children.Add(bild);
        inhalt.Children.Add(new TextBlock
        {
            Text = "Mit der Kamera scannen",
            FontSize = 20,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        // Each call replaces the previous overlay content, so only one code is ever shown.
        d._ebon.Child = inhalt;
        d._ebon.Background = Brushes.White;
        d._ebon.BorderBrush = Brushes.Black;
        d._ebon.BorderThickness = new Thickness(3);
        d._ebon.Padding = new Thickness(16);
        d._ebon.Margin = new Thickness(24);
        d._ebon.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>Den e‑Bon vom Kundendisplay verschwinden lassen.</summary>
    public static void EBonAusblenden()
    {
        var d = _offen;
        if (d is not null) d._ebon.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>Neu zeichnen: Bereitschaftsanzeige, die Positionsliste mit Summe
    /// bzw. offenem Betrag, oder nach dem Abschluss Dank bzw. Rückgeld.</summary>
    public static void Zeigen(Vorgang? aktuell, Vorgang? letzter)
    {
        var d = _offen;
        if (d is null) return;
        var einstellungen = KassenKontext.Aktuell.Stamm.KassenEinstellungen();
        d._zeilen.Children.Clear();
        // The e‑Bon stays visible only while the finished transaction is shown (aktuell null,
        // letzter set). A running transaction or the idle screen hides it.
        if (aktuell is not null || letzter is null)
            d._ebon.Visibility = System.Windows.Visibility.Collapsed;

        // Neuer Vorgang, noch nichts aufgetippt: die Bereitschaftsanzeige.
        if (aktuell is null && letzter is null)
        {
            // A blank or whitespace-only display text falls back to the company name from the
            // receipt settings, followed by a greeting on a new line.
            d._ruhe.Text = string.IsNullOrWhiteSpace(einstellungen.KundendisplayText)
                ? KassenKontext.Aktuell.Stamm.BelegEinstellungen().Firma.Name + "\nHerzlich willkommen!"
                : einstellungen.KundendisplayText;
            d._ruhe.Visibility = System.Windows.Visibility.Visible;
            d._liste.Visibility = d._summenLeiste.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        d._ruhe.Visibility = System.Windows.Visibility.Collapsed;
        d._liste.Visibility = d._summenLeiste.Visibility = System.Windows.Visibility.Visible;

        // Uses the current transaction, otherwise the last one. The null-forgiving operator holds
        // because the case where both are null returned above.
        foreach (var p in Kassiervorgang.SichtbarePositionen(aktuell ?? letzter!))
        {
            var zeile = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition());
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Deposit lines and lines with quantity 1 show only the text. Other quantities get a
            // prefix with at most three decimals: quantity 2.5 for "Äpfel" becomes "2.5 × Äpfel",
            // with the decimal separator of the current culture.
            var text = p.GvTyp == GvTyp.Pfand || p.Menge == 1
                ? p.Text : $"{p.Menge:0.###} × {p.Text}";
            var t = new TextBlock
            {
                Text = text, FontSize = 28, Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var b = new TextBlock
            {
                Text = Kasse.Core.Geld.Betrag.AlsAnzeige(p.BruttoCent),
                FontSize = 28, Foreground = Brushes.White,
                Margin = new Thickness(16, 0, 0, 0),
            };
            Grid.SetColumn(b, 1);
            zeile.Children.Add(t);
            zeile.Children.Add(b);
            d._zeilen.Children.Add(zeile);
        }
        // Scrolls to the end so the newest positions stay visible, because the scroll bar is
        // hidden.
        d._liste.ScrollToEnd();

        if (aktuell is not null)
        {
            // Once any payment is recorded, the open amount replaces the total. Example: a total
            // of 2000 cents with 500 already paid shows "Noch zu zahlen" with OffenCent.
            var offen = aktuell.Zahlungen.Count > 0;
            d._titel.Text = offen ? "Noch zu zahlen" : "Summe";
            d._summe.Text = Kasse.Core.Geld.Betrag.AlsAnzeige(offen ? aktuell.OffenCent : aktuell.SummeCent) + " €";
        }
        else
        {
            // After completion, a change of 0 shows thanks with the total. Otherwise the change is
            // shown, together with the amount given on the first payment, or 0 if there is no
            // payment.
            d._titel.Text = letzter!.RueckgeldCent == 0
                ? "Vielen Dank!"
                : $"Rückgeld   (gegeben {Kasse.Core.Geld.Betrag.AlsAnzeige(letzter.Zahlungen.FirstOrDefault()?.GegebenCent ?? 0)} €)";
            d._summe.Text = Kasse.Core.Geld.Betrag.AlsAnzeige(
                letzter.RueckgeldCent != 0 ? letzter.RueckgeldCent : letzter.SummeCent) + " €";
        }
    }
}

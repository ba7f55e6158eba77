using System.Windows;
using System.Windows.Threading;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>Sichtbare Bestätigung nach einem Stammdaten-Speichern: kurzer Hinweis „Gespeichert" im Fenster. Wurde gespeichert, ohne dass sich ein Wert geändert hat, steht „keine Änderung" dabei. Verschwindet von selbst.</summary>
internal static class Rueckmeldung
{
    private static Window? _fenster;
    private static System.Windows.Controls.TextBlock? _text;
    /// <summary>
    /// The notice stays about 2.2 seconds after the last save; each new save restarts this period.
    /// </summary>
    private static readonly DispatcherTimer Uhr = new() { Interval = TimeSpan.FromSeconds(2.2) };
    private static bool _geaendert;

    static Rueckmeldung() { Uhr.Tick += (_, _) => Schliessen(); }

    /// <summary>Meldet die Rückmeldung an einem Dienst an — sie erscheint dann nach jedem Speichern der Stammdaten im gerade aktiven Fenster.</summary>
    public static void Anmelden(StammdatenService stamm)
        => stamm.Gespeichert += (_, geaendert) =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Das aktive Fenster finden, sonst das Hauptfenster.
                var fenster = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? System.Windows.Application.Current.MainWindow;
                // A focused window other than the main window is taken first; a null
                // Application.Current skips the whole notice.
                if (fenster is null || fenster is KassenFenster || fenster.Owner is KassenFenster) return;   // an der Kasse und ihren Dialogen keine Rückmeldung
                Zeigen(fenster, geaendert);
            });

    public static void Zeigen(Window besitzer, bool geaendert = true)
    {
        // While a notice is still showing, "changed" sticks: two saves in a row, changed then
        // unchanged, still show "Gespeichert".
        _geaendert = _fenster != null ? _geaendert || geaendert : geaendert;
        // A new owner gets a new notice window, because Owner decides which window the notice
        // stays in front of.
        if (_fenster == null || _fenster.Owner != besitzer)
        {
            Schliessen();
            _text = new System.Windows.Controls.TextBlock
            {
                FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White,
                Margin = new System.Windows.Thickness(24, 12, 24, 12)
            };
            // ShowActivated false and IsHitTestVisible false keep focus and clicks on the owner,
            // so typing continues while the notice shows.
            _fenster = new Window
            {
                Owner = besitzer, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
                ShowActivated = false, ShowInTaskbar = false, SizeToContent = SizeToContent.WidthAndHeight,
                Content = new System.Windows.Controls.Border
                {
                    Background = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("Gut"),
                    CornerRadius = new System.Windows.CornerRadius(0), Child = _text
                },
                IsHitTestVisible = false
            };
        }
        _text.Text = _geaendert ? "✓  Gespeichert" : "✓  Gespeichert (keine Änderung)";
        if (!_fenster.IsVisible) _fenster.Show();
        // UpdateLayout is needed here so ActualWidth and ActualHeight already hold the measured
        // size for the centring below.
        _fenster.UpdateLayout();
        // Besitzer maximiert → Arbeitsbereich des Bildschirms als Bezug; der Hinweis steht unten zentriert.
        var maximiert = besitzer.WindowState == WindowState.Maximized;
        var bezugX = maximiert ? 0 : besitzer.Left;
        var bezugY = maximiert ? 0 : besitzer.Top;
        var bezugBreite = maximiert ? SystemParameters.WorkArea.Width : besitzer.ActualWidth;
        var bezugHoehe = maximiert ? SystemParameters.WorkArea.Height : besitzer.ActualHeight;
        _fenster.Left = bezugX + (bezugBreite - _fenster.ActualWidth) / 2;
        // The notice sits 60 units above the bottom edge, e.g. an owner at Top 100, 800 high and a
        // notice 50 high gives Top 790.
        _fenster.Top = bezugY + bezugHoehe - _fenster.ActualHeight - 60;
        Uhr.Stop(); Uhr.Start();
    }

    private static void Schliessen()
    {
        Uhr.Stop();
        // Closing the window also ends the notice, so the next Zeigen builds a new one and starts
        // again from its own "changed" value.
        _fenster?.Close();
        _fenster = null;
    }
}

/*
 * Receives online orders over the network and gives the cashier a window to settle or discard
 * them. BestellEmpfang.Aktualisieren subscribes once to the order store's change event, then
 * starts, keeps or stops a BestellServer depending on the settings and the configured port. Each
 * incoming request is processed on the application's dispatcher. On every change, Neu can print a
 * receipt for a freshly booked order and, with a sound, opens the window for orders needing the
 * cashier. OnlineBestellungenFenster keeps at most one open instance via a static field, reloads
 * on change events and unsubscribes when closed.
 */
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Bestellannahme;
using Kasse.Core.Stammdaten;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Der Empfang der Online-Bestellungen.</summary>
internal static class BestellEmpfang
{
    /// <summary>
    /// A non-null value means a server was started successfully; Laeuft is derived from it.
    /// </summary>
    private static Kasse.Core.Bestellannahme.BestellServer? _server;
    /// <summary>
    /// Makes sure repeated calls to Aktualisieren attach Neu to Geaendert only once.
    /// </summary>
    private static bool _angemeldet;
    /// <summary>
    /// Message of the last failed start; cleared after a successful start and shown in the window
    /// while no server runs.
    /// </summary>
    public static string? Fehler { get; private set; }
    public static bool Laeuft => _server != null;

    private static KassenKontext K => KassenKontext.Aktuell;

    public static void Aktualisieren()
    {
        if (!_angemeldet) { K.Bestellungen.Geaendert += Neu; _angemeldet = true; }
        var e = K.Bestellungen.Einstellungen();

        // The server is also needed while AktuellerCode is set, even if online ordering is not
        // active.
        var bereit = e.Aktiv || K.Bestellungen.AktuellerCode != null;

        // A changed port stops the old server here, so the next check lets execution continue and
        // start a new one on the new port.
        if (_server != null && (!bereit || _server.Port != e.Port)) Stoppen();
        if (!bereit || _server != null) return;
        try
        {
            var dispatcher = Application.Current.Dispatcher;
            // InvokeAsync returns a task wrapping the processing task; Unwrap yields the task of
            // the processing itself, so the server waits for BestellSchnittstelle.Verarbeiten to
            // finish on the UI thread.
            var server = new BestellServer(IPAddress.Any, e.Port, anfrage =>
                dispatcher.InvokeAsync(() => BestellSchnittstelle.Verarbeiten(K.Bestellungen, anfrage)).Task.Unwrap());
            server.Starten();
            // Assigned only after Starten returned, so a failed start leaves _server null and
            // Laeuft false.
            _server = server;
            Fehler = null;
        }
        catch (SocketException ex)
        {
            // Only a SocketException, such as a port already in use, is turned into a message;
            // other exceptions leave this method.
            Fehler = $"Kassova kann auf Port {e.Port} keine Bestellungen empfangen ({ex.Message}). Läuft Kassova vielleicht zweimal?";
        }
    }

    public static void Stoppen()
    {
        _server?.Dispose();
        _server = null;
    }

    /// <summary>Die IPv4-Adressen dieses Rechners.</summary>
    public static IReadOnlyList<string> Adressen()
    {
        try
        {
            // Keeps IPv4 unicast addresses of interfaces that are up and not loopback; Distinct
            // drops addresses reported more than once. Returns an empty list if network
            // information cannot be read.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).Distinct().ToList();
        }
        catch (NetworkInformationException) { return Array.Empty<string>(); }
    }

    private static void Neu(EingegangeneBestellung b)
    {
        // The status is refreshed for every change, even when no order is passed.
        K.StatusMelden();
        if (b is null) return;

        var fenster = Application.Current.MainWindow;
        // Only a booked order that already has a transaction can be printed.
        if (b.Status == EingangsStatus.Gebucht && b.VorgangId is { } id)
        {
            // Nur gerade eingetroffene Bestellungen – beim Wiederholen des Eingangs wird kein zweiter Bon gedruckt.
            if (K.Bestellungen.Einstellungen().BonDrucken && !string.IsNullOrWhiteSpace(K.Stamm.BelegEinstellungen().DruckerName)
                && K.Vorgaenge.Laden(id) is { } vorgang && fenster is not null
                && b.EmpfangenUtc > DateTimeOffset.UtcNow.AddMinutes(-1))
                Bondrucker.Drucken(fenster, vorgang, false, true);
        }
        // Orders waiting for cash or for a check bring the window to the front with a system
        // sound.
        if (b.Status is EingangsStatus.Kassieren or EingangsStatus.Pruefen)
        {
            SystemSounds.Asterisk.Play();
            OnlineBestellungenFenster.Zeigen();
        }
    }
}

/// <summary>
/// Die Bestellungen aus dem Internet, die auf den Kassierer warten.
/// </summary>
public sealed class OnlineBestellungenFenster : ListenFenster
{
    private static OnlineBestellungenFenster? _offen;

    public static void Zeigen()
    {
        // A still loaded window is reused and refreshed instead of opening a second one.
        if (_offen is not null && _offen.IsLoaded) { _offen.Neuladen(); _offen.Activate(); return; }
        _offen = new OnlineBestellungenFenster { Owner = Application.Current.MainWindow };
        // Clearing the field on close lets the next call create a fresh window.
        _offen.Closed += (_, _) => _offen = null;
        _offen.Show();
        _offen.Activate();
    }

    private readonly TextBlock _kopf = new()
    { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    public OnlineBestellungenFenster() : base("Kassova – Online-Bestellungen", "auch gebuchte und verworfene Bestellungen zeigen")
    {
        Title = "Kassova – Online-Bestellungen";
        // Columns bind to the Zeile properties by name.
        Spalte("Nr.", nameof(Zeile.Nummer), 70); Spalte("Eingang", nameof(Zeile.Eingang), 110); Spalte("Art", nameof(Zeile.Art), 100);
        Spalte("Kunde", nameof(Zeile.Kunde), 150);
        Spalte("Betrag €", nameof(Zeile.Betrag), 90); Spalte("Zahlung", nameof(Zeile.Zahlung), 140);
        Spalte("Stand", nameof(Zeile.Stand), 320);

        Knopf("Bar kassiert", () => Kassieren(Zahlart.Bar));
        Knopf("Karte kassiert", () => Kassieren(Zahlart.Kreditkarte));
        // Passing no payment type books the order with the payment it was submitted with.
        Knopf("Wie bestellt buchen", () => Kassieren(null));
        Knopf("Verwerfen", Verwerfen);
        Knopf("Bon zeigen", () =>
        {
            if (Tabelle.SelectedItem is Zeile { B.VorgangId: { } id } && K.Vorgaenge.Laden(id) is { } v) Bondrucker.AufWunschDrucken(this, v);
            else Hilfen.Fehler(this, new InvalidOperationException("Bitte eine gebuchte Bestellung auswählen."));
        });
        SchliessenKnopf();

        // Die Erklärung steht über der Liste.
        if (Content is DockPanel d) { DockPanel.SetDock(_kopf, Dock.Top); d.Children.Insert(0, _kopf); }

        K.Bestellungen.Geaendert += BeiAenderung;
        // Unsubscribing on close keeps the store's event from reloading a closed window.
        Closed += (_, _) => K.Bestellungen.Geaendert -= BeiAenderung;
    }

    private void BeiAenderung(EingegangeneBestellung a) { if (IsLoaded) Neuladen(); }
    private void Neuladen() => Laden();

    protected override void Laden()
    {
        var alle = K.Bestellungen.Alle();
        var offen = alle.Count(b => b.Status is EingangsStatus.Kassieren or EingangsStatus.Pruefen);
        // With the check box set, all orders are listed but capped at 500 rows; the waiting count
        // above is always taken over all orders.
        var zeigen = AlleZeigen.IsChecked == true
            ? alle.Take(500)
            : alle.Where(b => b.Status is EingangsStatus.Kassieren or EingangsStatus.Pruefen);
        Tabelle.ItemsSource = zeigen.Select(b => new Zeile(b)).ToList();
        // Preselects the first row so the buttons have an order to act on.
        if (Tabelle.Items.Count > 0 && Tabelle.SelectedIndex < 0) Tabelle.SelectedIndex = 0;

        _kopf.Text = offen == 0
            ? "Keine Bestellung wartet. Online bezahlte und vom Fahrer kassierte Bestellungen bucht Kassova automatisch."
            : $"{offen} Bestellung(en) warten. Zahlt der Gast im Laden, bitte „Bar kassiert“ oder „Karte kassiert“ drücken.";
        var heute = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone).Date;
        // Today is taken in the till's time zone and compared with each booked order's arrival
        // date in that same zone.
        var gebucht = alle.Count(b => b.Status == EingangsStatus.Gebucht && TimeZoneInfo.ConvertTime(b.EmpfangenUtc, K.Zeitzone).Date == heute);
        _kopf.Text += $"\nHeute gebucht: {gebucht} Online-Bestellung(en).";
        // A non-zero waiting count switches the header to the "Schlecht" brush.
        _kopf.Foreground = (Brush)FindResource(offen == 0 ? "Text" : "Schlecht");

        // Wer nicht sieht, dass die Schnittstelle fehlt, wundert sich, warum keine Bestellung kommt.
        if (!BestellEmpfang.Laeuft && BestellEmpfang.Fehler is { } störung) { _kopf.Text += "\n" + störung; _kopf.Foreground = (Brush)FindResource("Schlecht"); }
    }

    private async void Kassieren(Zahlart? zahlart)
    {
        if (Tabelle.SelectedItem is not Zeile z) { Hilfen.Fehler(this, new InvalidOperationException("Bitte zuerst eine Bestellung auswählen.")); return; }
        if (!K.Darf(Recht.Verkaufen)) { Hilfen.Fehler(this, new UnauthorizedAccessException("Zum Kassieren bitte als Kassierer anmelden.")); return; }
        // Orders in the check state need an explicit Yes; any other answer cancels before booking.
        if (z.B.Status == EingangsStatus.Pruefen && System.Windows.MessageBox.Show(this,
                $"Bei Bestellung {z.Nummer} passt etwas nicht:\n{z.B.Hinweis}\n\nTrotzdem so buchen, wie die Positionen übermittelt wurden?", "Bitte prüfen",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Only InvalidOperationException and ArgumentException are shown as errors; in both the
        // success and this error case the list is reloaded afterwards.
        try
        {
            var vorgang = await K.Bestellungen.Kassieren(z.B.Id, zahlart, K.Angemeldet.Anzeige);
            Bondrucker.Drucken(this, vorgang);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { Hilfen.Fehler(this, ex); }
        Laden();
    }

    private void Verwerfen()
    {
        if (Tabelle.SelectedItem is not Zeile z) return;
        if (System.Windows.MessageBox.Show(this, "Bestellung " + z.Nummer + " nicht buchen? Das ist z. B. bei einer Testbestellung richtig.", "Verwerfen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Hilfen.Versuchen(this, () => K.Bestellungen.Verwerfen(z.B.Id, "vom Kassierer verworfen", K.Angemeldet));
        Laden();
    }

    public sealed record Zeile(EingegangeneBestellung B)
    {
        public string Nummer => B.Nummer.ToString();
        public string Eingang => TimeZoneInfo.ConvertTime(B.EmpfangenUtc, KassenKontext.Aktuell.Zeitzone).ToString("dd.MM. HH:mm");
        /// <summary>
        /// Known order kinds get readable names; any other value is shown unchanged.
        /// </summary>
        public string Art => B.Daten.Art switch { "LIEFERUNG" => "Lieferung", "ABHOLUNG" => "Abholung", _ => B.Daten.Art };
        public string Kunde => B.Daten.Kunde ?? "";
        public string Betrag => Hilfen.Euro(B.Daten.GesamtCent);
        public string Zahlung => B.Daten.Zahlweise switch
        {
            "ONLINE" => "online bezahlt", "BAR" => "bar beim Fahrer", "KARTE_VOR_ORT" => "Karte an der Tür", "VOR_ORT" => "zahlt im Laden", var x => x
        };
        /// <summary>
        /// Every status other than the three named ones is shown as discarded with its note.
        /// </summary>
        public string Stand => B.Status switch
        {
            EingangsStatus.Gebucht => $"gebucht, Bon {B.BonNr}",
            EingangsStatus.Kassieren => "bitte kassieren",
            EingangsStatus.Pruefen => "bitte prüfen: " + B.Hinweis,
            _ => "verworfen: " + B.Hinweis,
        };
    }
}

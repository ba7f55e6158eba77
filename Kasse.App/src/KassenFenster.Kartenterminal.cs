/*
 * The card-terminal part of the register window: it builds a ZVT client from the current register
 * settings, sends payment amounts, and also runs the terminal's day-end closing and receipt
 * repeat. Button actions go through Ausfuehren, which uses the _beschaeftigt flag to block
 * overlapping runs and afterwards always refreshes the display, the status and the search-box
 * focus. TerminalZahlen keeps the terminal login state in _zvtAngemeldet across calls. When the
 * connection breaks after an amount was sent, it asks the operator, can fetch a receipt copy, and
 * writes the answer to the journal. Zeile formats one basket line for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core;
using Kasse.Core.Export;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>Das Kassenfenster – der Vollbildschirm, an dem verkauft wird.</summary>
public partial class KassenFenster : Window
{
    // Eine Zeile im Warenkorb – Artikelnr., Menge, Preis, Rabatt, Gast, Küche je eigene Spalte.
    public sealed record Zeile(Position P, bool Storniert)
    {
        /// <summary>
        /// Article numbers starting with Kassiervorgang.PfandPrefix are shown empty, and a null
        /// number passes through as null.
        /// </summary>
        public string ArtikelNr => P.ArtikelNr is { } nr && nr.StartsWith(Kassiervorgang.PfandPrefix, StringComparison.Ordinal) ? "" : P.ArtikelNr;
        /// <summary>
        /// The additional text and the kitchen info each go on their own indented line, and the
        /// take-away marker is appended to the last line.
        /// </summary>
        public string Text      => P.Text + (P.Zusatztext == null ? "" : "\n   " + P.Zusatztext)
                                         + (P.Kuecheninfo == null ? "" : "\n   >> " + P.Kuecheninfo)
                                         + (P.AusserHaus ? "   (außer Haus)" : "");
        public string Gast      => P.Gast?.ToString() ?? "";
        public string Kue       => P.KuecheGemeldet ? "X" : "";
        /// <summary>
        /// Whole quantities print without decimals and others with up to three, using the German
        /// comma: 2 gives "2", 1.5 gives "1,5" and 0.1234 gives "0,123".
        /// </summary>
        public string Menge     => P.Menge.ToString(P.Menge == decimal.Truncate(P.Menge) ? "0" : "0.###", De);
        public string EPreis    => Hilfen.Euro(P.EinzelpreisCent);
        public string Rabatt    => "";
        public string GPreis    => Hilfen.Euro(P.BruttoCent);
        /// <summary>
        /// The unit price hint is blank for "Stk" or an empty unit; for unit "kg" and 1299 cent it
        /// reads "1 kg = " followed by Hilfen.Euro(1299).
        /// </summary>
        public string Info      => P.Einheit is "Stk" or "" ? "" : $"1 {P.Einheit} = {Hilfen.Euro(P.EinzelpreisCent)}";
    }

    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so lookups must use the exact
    /// upper-case spelling.
    /// </summary>
    private static readonly HashSet<string> GastroKommandos = ["TISCH", "KUEBON", "ZWIBON", "KUEINFO", "GASTZAEHLER", "GAST+", "GAST-", "GASTFILTERAUS", "EGASTPOS", "EGASTZAHLEN", "GASTUMS", "AUSSER_HAUS", "ALLESAUSSERHAUS", "TISCHUEBERGABE", "POSSPLIT", "TRINKGELD", "TRINKGELDAG"];

    /// <summary>
    /// A fixed de-DE culture keeps the quantity format the same whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    private async Task Ausfuehren(Func<Task> aktion)
    {
        // The flag is checked and set before the first await, so a second call while an action
        // runs is dropped, and it also skips the refresh in finally.
        if (_beschaeftigt) return;
        _beschaeftigt = true;
        try
        {
            await aktion();
        }
        catch (Exception ex)
        {
            // Errors end as a dialog here instead of escaping into async void event handlers.
            Hilfen.Fehler(this, ex);
        }
        finally
        {
            // The flag is cleared and the window refreshed after both success and failure.
            _beschaeftigt = false;
            Anzeigen();
            K.StatusMelden();
            Suchfeld.Focus();  // die Schnellerfassung ist immer sofort bereit
        }
    }

    // ─────────────────────────── Kartenterminal per ZVT ───────────────────────────

    /// <summary>Den Kartenterminal-Klienten nach den Einstellungen bauen – oder null, wenn keiner eingerichtet ist.</summary>
    private static Kasse.Core.Geraete.ZvtKlient? Terminal()
    {
        KassenEinstellungen e = K.Stamm.KassenEinstellungen();
        // A blank or whitespace host means no terminal is configured, and the host is trimmed
        // before use.
        if (string.IsNullOrWhiteSpace(e.ZvtHost)) return null;
        return new Kasse.Core.Geraete.ZvtKlient(e.ZvtHost.Trim(), e.ZvtPort, e.ZvtPasswort)
        {
            BelegUeberKasse = e.ZvtBelegUeberKasse,
        };
    }

    /// <summary>Zahlart ist ZVT-gesteuert (Terminal statt Druckknopf): Karte oder Gutschein.</summary>
    private static bool UeberTerminal(Zahlart art) => art is Zahlart.Kreditkarte or Zahlart.GuthabenKarte;

    /// <summary>Kartenzahlung: Betrag an das Terminal;
    /// abgelehnt → Bon offen.
    /// Unklar (Verbindung brach während der Zahlung ab) → Rückfrage, auf Wunsch mit Belegkopie;
    /// der Fall wird im Journal vermerkt.</summary>
    private async Task<bool> TerminalZahlen(long cent)
    {
        Kasse.Core.Geraete.ZvtKlient? t = Terminal();
        // Returning true lets the caller complete the sale as if no terminal existed.
        if (t is null) return true; // kein Terminal eingerichtet: klassisch wie bisher
        // The previous text is restored in finally on every exit path.
        string alt = SummeZusatz.Text;
        SummeZusatz.Text = $"Kartenterminal: {Hilfen.Euro(cent)} € – bitte Karte stecken oder auflegen …";
        bool gesendet = false;
        try
        {
            // Login runs once and is repeated only after a handled connection error has cleared
            // the flag.
            if (!_zvtAngemeldet)
            {
                await Task.Run(() => t.Anmelden());
                _zvtAngemeldet = true;
            }
            // Set just before the payment, so a failed login still counts as unsent and takes the
            // simple "not reachable" path.
            gesendet = true;
            Kasse.Core.Geraete.ZvtErgebnis r = await Task.Run(() => t.Bezahlen(cent));
            // Terminal receipt lines are printed for declines as well.
            TerminalbelegDrucken(r);
            if (r.Erfolg) return true;
            Hilfen.Fehler(this, new InvalidOperationException(
                $"Kartenzahlung nicht erfolgt: {r.Meldung}\nDer Bon bleibt offen – bitte andere Zahlart wählen oder wiederholen."));
            return false;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Net.Sockets.SocketException or OperationCanceledException or InvalidOperationException)
        {
            // Clearing the flag forces a fresh login on the next payment.
            _zvtAngemeldet = false;
            if (!gesendet) // die Klärung betrifft ein Terminal, das SCHON ANGEFANGEN HAT zu zahlen
            {
                Hilfen.Fehler(this, new InvalidOperationException(
                    $"Kartenterminal nicht erreichbar: {ex.Message}\nDer Bon bleibt offen."));
                return false;
            }
            // Die Verbindung riss nach dem Senden: bezahlt das Terminal noch (läuft zu Ende, sobald
            // wieder Verbindung ist) – dann bliebe der Bon offen, obwohl Geld geflossen ist.
            // Daher nachfragen statt still zu scheitern.
            MessageBoxResult m = MessageBox.Show(this,
                $"Die Verbindung zum Kartenterminal ist während der Zahlung abgebrochen ({ex.Message}).\n\n" +
                $"Bitte auf das Terminal schauen: Wurde die Zahlung über {Hilfen.Euro(cent)} € dort als " +
                "ERFOLGREICH angezeigt bzw. ein Kundenbeleg gedruckt?\n\n" +
                "Ja = Zahlung ist erfolgt, Bon wird mit Karte bezahlt.\n" +
                "Nein = Zahlung ist nicht erfolgt, Bon bleibt offen.\n" +
                "Abbrechen = Ich weiß es nicht, Belegkopie vom Terminal holen.",
                "Kartenzahlung unklar",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel fetches a receipt copy, then asks a plain yes/no question; a failed copy is
            // reported, but the question is still asked.
            if (m == MessageBoxResult.Cancel)
            {
                try
                {
                    Kasse.Core.Geraete.ZvtErgebnis b = await Task.Run(() => t.Belegwiederholung());
                    TerminalbelegDrucken(b);
                }
                catch (Exception e2) { Hilfen.Fehler(this, new InvalidOperationException($"Belegkopie nicht möglich: {e2.Message}")); }
                m = MessageBox.Show(this,
                    "Zeigt die Belegkopie eine erfolgreiche Zahlung über " + Hilfen.Euro(cent) + " €?",
                    "Kartenzahlung unklar", MessageBoxButton.YesNo, MessageBoxImage.Question);
            }
            // Only an explicit Yes counts as paid; No, in either dialog, keeps the receipt open.
            bool bezahlt = m == MessageBoxResult.Yes;
            // The journal entry records the amount, the error text and the operator's answer,
            // along with the logged-in user's display name, or null if nobody is logged in.
            K.Journal.Schreiben("KartenzahlungUnklar", new { cent, fehler = ex.Message, operatorJa = bezahlt }, K.Angemeldet?.Anzeige);
            return bezahlt;
        }
        finally
        {
            SummeZusatz.Text = alt;
        }
    }

    /// <summary>Ausdruck eines Kartenterminal-Belegs – nur, wenn das Terminal Belegzeilen geliefert hat.</summary>
    private void TerminalbelegDrucken(Kasse.Core.Geraete.ZvtErgebnis r)
    {
        // Nothing is printed when the terminal returned no receipt lines.
        if (r.Belegzeilen.Count > 0)
            Bondrucker.TextDrucken(this, string.Join("\n", r.Belegzeilen), false);
    }

    /// <summary>Kassenschnitt (Tagesabschluss) am Kartenterminal nach Rückfrage.</summary>
    private async void ZvtAbschluss(object sender, RoutedEventArgs e)
    {
        // The client is built fresh from the current settings on every click.
        Kasse.Core.Geraete.ZvtKlient? t = Terminal();
        if (t is null)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Es ist kein Kartenterminal eingerichtet (Einstellungen → Kassenbetrieb)."));
            return;
        }
        if (MessageBox.Show(this, "Kassenschnitt (Tagesabschluss) am Kartenterminal ausführen?", "Kartenterminal",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Running inside Ausfuehren blocks overlapping clicks and turns exceptions into a dialog,
        // and Task.Run keeps the blocking terminal call off the UI thread.
        await Ausfuehren(async () =>
        {
            Kasse.Core.Geraete.ZvtErgebnis r = await Task.Run(() => t.Tagesabschluss());
            TerminalbelegDrucken(r);
            // The outcome is shown to the operator whether or not the closing succeeded.
            MessageBox.Show(this, r.Erfolg ? "Kassenschnitt am Terminal erfolgreich." : "Kassenschnitt fehlgeschlagen: " + r.Meldung, "Kartenterminal");
        });
    }

    /// <summary>Den letzten Beleg vom Kartenterminal noch einmal holen und drucken.</summary>
    private async void ZvtBelegkopie(object sender, RoutedEventArgs e)
    {
        Kasse.Core.Geraete.ZvtKlient? t = Terminal();
        if (t is null)
        {
            Hilfen.Fehler(this, new InvalidOperationException("Es ist kein Kartenterminal eingerichtet (Einstellungen → Kassenbetrieb)."));
            return;
        }
        // Any receipt lines the terminal returns are printed; when there are none, nothing
        // appears.
        await Ausfuehren(async () =>
        {
            Kasse.Core.Geraete.ZvtErgebnis r = await Task.Run(() => t.Belegwiederholung());
            TerminalbelegDrucken(r);
        });
    }
}

/*
 * Adds table service to the checkout window. The static factory opens a table through the checkout
 * process and then rebuilds the function bar with table buttons, a guest column and a kitchen
 * column. Lines are shown per selected guest. Kitchen lines not yet sent are printed on leaving,
 * before payment or after payment, depending on the gastro setting. GastVorZahlung runs before
 * payment and GastroNachZahlung after it. Closing the window is routed through TischVerlassen, and
 * the _verlassen flag keeps that from asking or leaving twice.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Kasse.Core.Gastro;
using Kasse.Core.Stammdaten;
using Kasse.Core.Verkauf;
using Kasse.Core.Vorgaenge;

namespace Kasse.App;

public partial class KassenFenster : Window
{
#pragma warning disable S2223 // gerätegebunden: jeder Prozessstart (jede Schicht) meldet sich am Gerät neu an
    private static bool _zvtAngemeldet;
#pragma warning restore S2223

    /// <summary>
    /// Table number. It stays null for ordinary checkout, and then every gastro method here returns
    /// early or falls back to the normal behaviour.
    /// </summary>
    private int? _tisch;
    /// <summary>Tisch ist verlassen – das Fenster darf ohne weitere Rückfrage schließen.</summary>
    private bool _verlassen;
    /// <summary>
    /// Kitchen lines taken before payment under the "after payment" setting. They are held here
    /// until GastroNachZahlung prints them and resets the list to empty.
    /// </summary>
    private IReadOnlyList<Position> _kuecheNachZahlung = [];
    private readonly Kassiervorgang _k;
    private Tastenfeld? _feld;
    private int _seite;
    private int _gruppenStart;
    private int? _aktiverReiter;
    private Ansicht _ansicht;
    private string? _listenFarbe;
    private int _listenSeite;
    private (Ansicht Ansicht, int Seite, List<ArtikelStamm>? Liste, string? Farbe) _vorSuche;
    private decimal? _menge;
    private bool _rueckgabe;
    private Vorgang? _letzterBon;
    private bool _beschaeftigt;

    /// <summary>
    /// Evaluated on every access rather than held in a field, so each use reads the settings
    /// through K.Stamm again.
    /// </summary>
    private static GastroEinstellungen GE => K.Stamm.GastroEinstellungen();

    #region Kassieren am Tisch (Gaststätte)

    /// <summary>
    /// Tisch öffnen. Gibt null zurück, wenn es nicht geklappt hat – der Hinweis ist dann schon gezeigt.
    /// </summary>
    public static KassenFenster? FuerTisch(Window besitzer, int tischNr)
    {
        // The window is built before the checks because its checkout process is needed to open the
        // table. Any exception below, including the two permission checks, is shown, the window is
        // marked free to close and closed, and the caller gets null.
        var fenster = new KassenFenster { Owner = besitzer };
        try
        {
            var bediener = K.Angemeldet
                ?? throw new UnauthorizedAccessException("Bitte zuerst als Kellner anmelden.");
            if (!bediener.Darf(Recht.Verkaufen))
                throw new UnauthorizedAccessException("Dieser Bediener darf nicht kassieren.");
            // Passes the waiter's display name, whether the waiter assignment is checked, and
            // whether this operator may use every table.
            fenster._k.TischOeffnen(tischNr, bediener.Anzeige,
                GE.KellnerZuordnungPruefen, bediener.DarfAlleTische);
        }
        catch (Exception ex)
        {
            Hilfen.Fehler(besitzer, ex);
            fenster._verlassen = true;
            fenster.Close();
            return null;
        }
        // _tisch is set only after the table opened, so a window that failed never switches into
        // table mode.
        fenster._tisch = tischNr;
        fenster.GastroEinrichten();
        return fenster;
    }

    /// <summary>Schalter und Knöpfe für den Gastrobetrieb, dazu Tischkopf und Spalten für die Gast-Zuordnung.</summary>
    private void GastroEinrichten()
    {
        Title = "Dalvorio – " + GE.Tischname(_tisch!.Value);
        // Inserting at index 0 shifts the existing columns, so index 3 for the kitchen column
        // counts the guest column already added.
        Positionen.Columns.Insert(0, new DataGridTextColumn
        {
            Header = "Gast",
            Binding = new System.Windows.Data.Binding("Gast"),
            Width = 64,
            ElementStyle = (Style)Positionen.Resources["Rechts"]
        });
        Positionen.Columns.Insert(3, new DataGridTextColumn
        {
            Header = "Kü",
            Binding = new System.Windows.Data.Binding("Kue"),
            Width = 50,
            ElementStyle = (Style)Positionen.Resources["Links"]
        });
        var stil = (Style)FindResource("Funktion");
        // The standard function bar is replaced completely. The table info text comes first and
        // the table buttons follow it.
        FunktionsLeiste.Children.Clear();
        FunktionsLeiste.Children.Add(_tischInfo);
        // Async actions run through Ausfuehren and the returned task is discarded. Storno, the
        // discounts and the special item keep their existing click handlers.
        FunktionsLeiste.Children.Add(Funktionstaste("Tisch verlassen", (_, _) => _ = Ausfuehren(TischVerlassen), true));
        FunktionsLeiste.Children.Add(Funktionstaste("Küchenbon", (_, _) => _ = Ausfuehren(KuechenbonDrucken)));
        FunktionsLeiste.Children.Add(Funktionstaste("Zwischenbon", (_, _) => _ = Ausfuehren(Zwischenbon)));
        FunktionsLeiste.Children.Add(Funktionstaste("Kücheninfo", (_, _) => _ = Ausfuehren(Kuecheninfo)));
        FunktionsLeiste.Children.Add(Funktionstaste("Gäste am Tisch", (_, _) => _ = Ausfuehren(Gaeste)));
        var gaestetasten = new UniformGrid { Columns = 2 };
        // Steps the selected guest down or up by one. Any bounds are left to GastWaehlen; guest 0
        // stands for the whole table.
        gaestetasten.Children.Add(Funktionstaste("Gast −", (_, _) => _k.GastWaehlen(_k.AktuellerGast - 1))
            .Mit(b => b.HorizontalContentAlignment = HorizontalAlignment.Center));
        gaestetasten.Children.Add(Funktionstaste("Gast +", (_, _) => _k.GastWaehlen(_k.AktuellerGast + 1))
            .Mit(b => b.HorizontalContentAlignment = HorizontalAlignment.Center));
        FunktionsLeiste.Children.Add(gaestetasten);
        FunktionsLeiste.Children.Add(Funktionstaste("Zeile → Gast", (_, _) => _ = Ausfuehren(GastZuordnen)));
        FunktionsLeiste.Children.Add(Funktionstaste("Zeile aufteilen", (_, _) => _ = Ausfuehren(ZeileAufteilen)));
        FunktionsLeiste.Children.Add(Funktionstaste("Trinkgeld", (_, _) => _ = Ausfuehren(() => Trinkgeld(null))));
        FunktionsLeiste.Children.Add(Funktionstaste("Einzeln abrechnen", (_, _) => _ = Ausfuehren(EinzelnAbrechnen)));
        FunktionsLeiste.Children.Add(Funktionstaste("Umsetzen", (_, _) => _ = Ausfuehren(Umsetzen)));
        FunktionsLeiste.Children.Add(Funktionstaste("Außer Haus", (_, _) => _ = Ausfuehren(ZeileAusserHaus)));
        FunktionsLeiste.Children.Add(Funktionstaste("Storno", Storno));
        FunktionsLeiste.Children.Add(Funktionstaste("Rabatt Position", RabattPosition));
        FunktionsLeiste.Children.Add(Funktionstaste("Rabatt Bon", RabattBon));
        FunktionsLeiste.Children.Add(Funktionstaste("Sonderartikel", Sonderartikel));
        FunktionsLeiste.Children.Add(Funktionstaste("Tisch übergeben", (_, _) => _ = Ausfuehren(Uebergeben)));
        FunktionsLeisteVerdichten();
        Anzeigen();

        // Local helper that captures stil, so every button shares the "Funktion" style; betont
        // only makes the text bold.
        Button Funktionstaste(string text, RoutedEventHandler klick, bool betont = false)
        {
            var taste = new Button { Content = text, Style = stil };
            if (betont) taste.FontWeight = FontWeights.Bold;
            taste.Click += klick;
            return taste;
        }
    }

    /// <summary>Angezeigte Zeilen: am Tisch die des gewählten Gastes, sonst alle sichtbaren Positionen.</summary>
    private IReadOnlyList<Position> AnzeigeZeilen(Vorgang v)
        => _tisch is not null ? _k.ZeilenDesGastes(_k.AktuellerGast) : Kassiervorgang.SichtbarePositionen(v);

    private void GastroAnzeigen()
    {
        if (_tisch is null) return;
        // Umsetzen wechselt den Tisch hier im Hintergrund – Titel gleich anzeigen
        var tisch = _k.TischNr ?? _tisch.Value;
        // The table title is refreshed only when the process reports a different table than the
        // window holds.
        if (tisch != _tisch) { _tisch = tisch; Title = "Dalvorio – " + GE.Tischname(tisch); }
        var v = _k.Aktuell;
        var kopf = new List<string> { GE.Tischname(tisch) };
        if (v?.Gaeste is { } gaeste) kopf.Add($"{gaeste} Gäste");
        // Guest 0 means no single guest is selected, so every line of the table is shown.
        kopf.Add(_k.AktuellerGast == 0 ? "alle Gäste" : $"Gast {_k.AktuellerGast}");
        _tischInfo.Text = string.Join(" · ", kopf)
                          + (_k.InEinzelabrechnung ? "\nEINZELABRECHNUNG – danach geht es am Tisch weiter" : "");
        _tischInfo.Foreground = _k.InEinzelabrechnung ? (Brush)FindResource("Schlecht") : (Brush)FindResource("Text");

        // offene, noch nicht gemeldete Zeilen dezent anzeigen
        var offen = _k.OffeneKuechenzeilen();
        // The hint is written only when lines are pending; with none pending, SummeZusatz keeps
        // the text it already had.
        if (offen.Count > 0)
            SummeZusatz.Text = $"{offen.Count} Zeile(n) noch nicht an die Küche gemeldet";
    }

    /// <summary>Vor dem Kassieren: ggf. nur einen Gast abrechnen und Küchenbon nachholen.</summary>
    private async Task<bool> GastVorZahlung()
    {
        if (_tisch is null) return true;
        // Asks only when a single guest is selected and no single-guest settlement is running yet.
        // Example: guest 2 has lines of 450 and 320 cents, so the prompt offers 770 cents in
        // euros. Declining returns false and payment stops.
        if (_k.AktuellerGast > 0 && !_k.InEinzelabrechnung)
        {
            if (MessageBox.Show(this,
                    $"Nur Gast {_k.AktuellerGast} abrechnen ({Hilfen.Euro(_k.ZeilenDesGastes(_k.AktuellerGast).Sum(p => p.BruttoCent))} €)?",
                    "Einzelabrechnung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            await Ausfuehren(() => _k.GastFilterAbrechnen());
        }
        // Kitchen lines still unsent are sent before paying; with the setting "after payment" they
        // are only taken here and printed by GastroNachZahlung.
        if (_k.OffeneKuechenzeilen().Count > 0)
            await Ausfuehren(GE.KuechenbonDruck != KuechenbonDruck.NachBezahlung ? KuechenbonDrucken
                : async () => _kuecheNachZahlung = await _k.KuechenbonErstellen());
        // Payment goes on only if a transaction still exists after these steps.
        return _k.Aktuell is not null;
    }

    private void GastroNachZahlung(Vorgang v)
    {
        if (_tisch is null) return;
        // Uses the table stored on the receipt and falls back to the window's table. The held list
        // is emptied right after printing, so it is printed only once.
        KuechenDruck.Drucken(this, _kuecheNachZahlung, v.TischNr ?? _tisch.Value, K.Angemeldet?.Anzeige);
        _kuecheNachZahlung = [];
        TrinkgeldAuszahlenFragen(v);
        // Einzelabrechnung: am Tisch ist noch etwas offen, der Tisch läuft weiter
        if (_k.Aktuell is not null) return;
        // Change is shown only after the whole table is settled and only when it is not zero.
        if (v.RueckgeldCent != 0)
            MessageBox.Show(this, "Rückgeld: " + Hilfen.Euro(v.RueckgeldCent) + " €", "Rückgeld",
                MessageBoxButton.OK, MessageBoxImage.Information);
        _verlassen = true; // Schließen ohne Rückfrage
        // Deferred to the dispatcher so the payment handler returns first. _verlassen is already
        // true, so the Close() below passes GastroSchliessen without asking again and without
        // starting TischVerlassen a second time. If leaving fails, the error is shown and
        // _verlassen is reset, so the next close tries again.
        Dispatcher.BeginInvoke(async () =>
        {
            try { await _k.TischVerlassen(); Close(); }
            catch (Exception ex) { _verlassen = false; Hilfen.Fehler(this, ex); }
        });
    }

    /// <summary>Schließen am Tisch läuft über „Tisch verlassen“. true = am Tisch behandelt.</summary>
    private bool GastroSchliessen(CancelEventArgs e)
    {
        if (_tisch is null) return false;
        if (!_verlassen)
        {
            // Cancels this close and starts leaving the table afterwards. TischVerlassen sets
            // _verlassen and calls Close again, and that second call goes through.
            e.Cancel = true;
            Dispatcher.BeginInvoke(async () => await Ausfuehren(TischVerlassen));
        }
        return true;
    }

    private async Task TischVerlassen()
    {
        // Only the two "on leaving" settings print here. With any other setting, pending lines are
        // left as they are when leaving.
        var offen = _k.OffeneKuechenzeilen();
        if (offen.Count > 0)
            switch (GE.KuechenbonDruck)
            {
                case KuechenbonDruck.BeimVerlassenImmer:
                    await KuechenbonDrucken();
                    break;
                case KuechenbonDruck.BeimVerlassenFragen:
                    var antwort = MessageBox.Show(this, $"{offen.Count} Zeile(n) an die Küche melden (Küchenbon drucken)?",
                        "Küchenbon", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    // Cancel stops the leaving and the window stays open; No leaves without
                    // printing.
                    if (antwort == MessageBoxResult.Cancel) return;
                    if (antwort == MessageBoxResult.Yes)
                        await KuechenbonDrucken();
                    break;
            }
        // _verlassen is set only after leaving succeeded. If leaving throws, the flag stays false
        // and the window stays open.
        await _k.TischVerlassen();
        _verlassen = true;
        Close();
    }

    private async Task KuechenbonDrucken()
    {
        var neu = await _k.KuechenbonErstellen();
        // An empty result prints nothing and only shows a hint in the totals area.
        if (neu.Count == 0) { SummeZusatz.Text = "Nichts Neues für die Küche."; return; }
        // GetValueOrDefault gives 0 when neither the process nor the window knows a table.
        KuechenDruck.Drucken(this, neu, _k.TischNr ?? _tisch.GetValueOrDefault(), K.Angemeldet?.Anzeige);
    }

    /// <summary>
    /// Zwischenbon: alles bisher Gebuchte, signiert.
    /// </summary>
    private async Task Zwischenbon()
    {
        // Requires something booked. The signing result and the current UTC time go into the
        // printed interim receipt, together with the receipt settings.
        var v = _k.Aktuell ?? throw new InvalidOperationException("Am Tisch ist noch nichts gebucht.");
        var tx = await _k.ZwischenbonSignieren();
        var beleg = K.Stamm.BelegEinstellungen();
        Bondrucker.ZeilenDrucken(this, Kasse.Core.Beleg.Belegdruck.Zwischenbon(v, beleg.Firma, K.Zeitzone,
            tx, DateTimeOffset.UtcNow, beleg), "Zwischenbon");
    }

    /// <summary>Kücheninfo (eigene Bon-Zeile, z. B. „bluten“/„fertig“) – an der markierten oder zuletzt gebuchten Zeile.</summary>
    private async Task Kuecheninfo()
    {
        var ziel = Bezugszeile() ?? throw new InvalidOperationException("Bitte zuerst einen Artikel buchen oder eine Zeile markieren.");
        // Null means the dialog was cancelled. An empty text confirmed with Übernehmen is still
        // passed on and set.
        var neu = KuecheninfoDialog(ziel.Text, ziel.Kuecheninfo);
        if (neu is null) return;
        _k.KuecheninfoSetzen(ziel.PosNr, neu);
        await Task.CompletedTask;
    }

    /// <summary>Großer Eingabedialog mit Vorgabe-Tasten aus den Gastro-Einstellungen.</summary>
    private string? KuecheninfoDialog(string artikel, string? vorgabe)
    {
        var inhalt = new StackPanel { Margin = new Thickness(16) };
        inhalt.Children.Add(Dialog.Titel($"Kücheninfo zu „{artikel}“", 20));
        var feld = Dialog.Feld(vorgabe ?? "", 22);
        var dlg = Dialog.Fenster(this, "Kücheninfo", inhalt, 620);
        var vorgaben = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 8) };
        // Presets are stored one per line; blank lines are dropped. Each click appends to the
        // field with a comma: "medium" then "no salt" gives "medium, no salt".
        foreach (var t in GE.KuecheninfoVorgaben.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0))
            vorgaben.Children.Add(Dialog.Taste(t, (_, _) => feld.Text = feld.Text.Length == 0 ? t : feld.Text + ", " + t, false, 18)
                .Mit(b => b.Margin = new Thickness(2)));
        inhalt.Children.Add(vorgaben);
        inhalt.Children.Add(feld);
        // Stays null unless Übernehmen is pressed, so Abbrechen, Escape or closing the dialog all
        // return null.
        string? ergebnis = null;
        var knoepfe = new UniformGrid { Rows = 1 };
        knoepfe.Children.Add(Dialog.Taste("Übernehmen", (_, _) => { ergebnis = feld.Text; dlg.Close(); }, true, 18)
            .Mit(b => b.IsDefault = true));
        knoepfe.Children.Add(Dialog.Taste("Abbrechen", (_, _) => dlg.Close(), false, 18)
            .Mit(b => b.IsCancel = true));
        inhalt.Children.Add(knoepfe);
        dlg.Loaded += (_, _) => feld.Focus();
        dlg.ShowDialog();
        return ergebnis;
    }

    /// <summary>„Gäste“-Taste: Anzahl am Tisch (großer Dialog; Zahl an der Tastatur direkt mit Enter).</summary>
    private async Task Gaeste()
    {
        if (_k.Aktuell is null) throw new InvalidOperationException("Bitte zuerst etwas buchen, dann die Gäste eintragen.");
        // Digits already typed on the keypad become the default, for example "4". Otherwise the
        // stored guest count is used, or an empty field. The keypad input is cleared either way,
        // so those digits are used up.
        string vorgabe = _eingabe.Length > 0 && _eingabe.All(char.IsDigit)
            ? _eingabe
            : _k.Aktuell.Gaeste?.ToString() ?? "";
        _eingabe = "";
        var eingabe = Hilfen.Abfragen(this, "Gäste", "Wie viele Gäste sitzen am Tisch?", vorgabe);
        if (eingabe is null) return;
        _k.GaesteSetzen(Hilfen.ZahlLesen(eingabe, "Gäste"));
        await Task.CompletedTask;
    }

    /// <summary>Zeile einem Gast zuordnen. Bei mehreren Stück aufteilen: z. B. 2 von 3 zum Gast.</summary>
    private async Task GastZuordnen()
    {
        var ziel = Bezugszeile() ?? throw new InvalidOperationException("Bitte eine Zeile markieren.");
        var gast = _k.AktuellerGast;
        // With the whole table selected, asks for the guest. The default is the line's current
        // guest or 1, and 0 removes the assignment.
        if (gast == 0)
        {
            var eingabe = Hilfen.Abfragen(this, "Gast", "Welchem Gast gehört die Zeile? (0 = keinem)",
                ziel.Gast?.ToString() ?? "1");
            if (eingabe is null) return;
            gast = Hilfen.ZahlLesen(eingabe, "Gast");
        }
        var menge = Math.Abs(ziel.Menge);
        // Splitting is offered only to a real guest and only for whole quantities of at least 2.
        // Abs lets negative quantities qualify too. Example: 3 pieces and the answer 2 split the
        // line, and the first two resulting lines go to the guest. The answer 3 falls through and
        // the whole line is assigned.
        if (gast > 0 && menge >= 2 && menge == decimal.Truncate(menge))
        {
            var eingabe = Hilfen.Abfragen(this, "Gast " + gast,
                $"Die Zeile „{ziel.Text}“ hat {menge:0} Stück. Wie viele davon gehören Gast {gast}?", $"{menge:0}");
            if (eingabe is null) return;
            var anzahl = Hilfen.ZahlLesen(eingabe, "Anzahl");
            if (anzahl < 1 || anzahl > menge) throw new ArgumentException($"Bitte 1 bis {menge:0} eingeben.");
            if (anzahl < menge)
            {
                var ziele = await _k.ZeileAufteilen(ziel.PosNr);
                // Takes the first anzahl lines from the split result and assigns only those; the
                // rest keep their previous guest.
                foreach (var z in ziele.Take(anzahl)) _k.GastZuordnen(z.PosNr, gast);
                return;
            }
        }
        _k.GastZuordnen(ziel.PosNr, gast);
    }

    /// <summary>
    /// Trinkgeld zum offenen Betrag buchen: Gesamtbetrag („machen Sie 50“) oder nur das Trinkgeld mit + davor;
    /// danach Personal oder Betrieb fragen, falls nicht vorgegeben.
    /// </summary>
    private Task Trinkgeld(bool? fuerBetrieb)
    {
        // A positive open amount is required, so a tip cannot be booked after everything is paid.
        if (_k.Aktuell is null || _k.OffenCent <= 0)
            throw new InvalidOperationException("Es ist kein offener Betrag da. Trinkgeld bitte vor dem Kassieren buchen.");
        var saldo = _k.OffenCent;
        var eingabe = Hilfen.Abfragen(this, "Trinkgeld",
            "Offen sind " + Hilfen.Euro(saldo) + " €.\n\nWie viel zahlt der Gast insgesamt (z. B. „machen Sie 50“)?\nOder nur das Trinkgeld mit + davor, z. B. +5.", "");
        if (string.IsNullOrWhiteSpace(eingabe)) return Task.CompletedTask;
        var zahl = eingabe.Trim();
        // "+5" books 5 euros directly as the tip. A plain total such as "50" is passed to
        // TrinkgeldAusGesamtbetrag, which derives the tip from the open amount.
        var tip = zahl.StartsWith('+')
            ? Hilfen.CentLesen(zahl[1..], "Trinkgeld")
            : _k.TrinkgeldAusGesamtbetrag(Hilfen.CentLesen(zahl, "Gesamtbetrag"));
        // The function bar passes null, so the question is asked. Answering No books the tip for
        // the business; Yes books it for the staff.
        bool betrieb = fuerBetrieb
            ?? MessageBox.Show(this, $"Trinkgeld {Hilfen.Euro(tip)} €: Ist es für das Personal?\n\nJa = für das Personal (wird bar an den Kellner ausgezahlt, nicht steuerbar)\nNein = für den Betrieb (Einnahme mit 19 % USt)",
                "Trinkgeld", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No;
        _k.TrinkgeldBuchen(tip, betrieb);
        return Task.CompletedTask;
    }

    /// <summary>Nach der Zahlung anbieten, das Trinkgeld bar an den Kellner auszuzahlen. Ohne Tischkellner: an den angemeldeten Bediener.</summary>
    private void TrinkgeldAuszahlenFragen(Vorgang v)
    {
        // Adds only the positive staff-tip lines of the paid receipt. A receipt without such lines
        // skips the payout question.
        var tg = Kassiervorgang.SichtbarePositionen(v)
            .Where(p => p.GvTyp == GvTyp.TrinkgeldAN && p.BruttoCent > 0)
            .Sum(p => p.BruttoCent);
        if (tg <= 0) return;
        // Without a table waiter on the receipt, the logged-in operator is named and paid.
        var kellner = (v.TischKellner ?? K.Angemeldet?.Anzeige)!;
        if (MessageBox.Show(this, $"Trinkgeld {Hilfen.Euro(tg)} € jetzt bar an {kellner} auszahlen?", "Trinkgeld",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The payout runs afterwards on the dispatcher. Errors are shown here, because this runs
        // outside the payment handler and no caller would catch them.
        Dispatcher.BeginInvoke(async () =>
        {
            try { Bondrucker.Drucken(this, await _k.TrinkgeldAuszahlen(tg, kellner), false, null); K.StatusMelden(); }
            catch (Exception ex) { Hilfen.Fehler(this, ex); }
        });
    }

    /// <summary>Gesamte Menge einer Zeile auf mehrere Zeilen so aufteilen, dass einzelne einem Gast zugeordnet werden können.</summary>
    private async Task ZeileAufteilen()
    {
        var ziel = Bezugszeile() ?? throw new InvalidOperationException("Bitte die Zeile markieren, die aufgeteilt werden soll.");
        // Splits the whole quantity of the line. Guests are assigned afterwards with "Zeile →
        // Gast".
        await _k.ZeileAufteilen(ziel.PosNr);
    }
    #endregion
}

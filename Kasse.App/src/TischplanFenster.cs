/*
 * Builds the service's table-plan window. The left side has a header with the signed-in waiter and
 * open-table totals, a room bar and a scrollable grid of table buttons; the right side has a
 * number pad and the service functions. Aktualisieren rebuilds the header, room bar and table grid
 * from the shared KassenKontext when the window loads, when it is activated, every 30 seconds and
 * after most actions. Every way of opening a table (button, typed number or the open-table list)
 * ends in TischOeffnen, which needs a signed-in waiter, shows the sale window modally and then
 * refreshes. Tisch retten and the cash settlement of all tables each drive a fresh Kassiervorgang
 * through opening, the action and leaving the table.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using Kasse.Core.Vorgaenge;

namespace Kasse.App;

/// <summary>
/// Der Tischplan der gastronomischen Kasse.
///
/// Links die Räume und ihre Tische mit Betrag, Dauer, Gästen und Kellner der
/// offenen Tische; rechts die Nummerntastatur und die Funktionen des Service.
/// Ein Tisch wird mit einem Klick geöffnet, eine Tischnummer tippen und OK führt hin.
/// </summary>
public sealed class TischplanFenster : Window
{
    /// <summary>
    /// Room selector in a single row; Aktualisieren sets its column count to the number of rooms
    /// and refills its buttons.
    /// </summary>
    private readonly UniformGrid _raumLeiste = new UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// Table buttons of the selected room; Aktualisieren clears and refills them and sets the
    /// column count on every refresh.
    /// </summary>
    private readonly UniformGrid _tische = new UniformGrid();
    private readonly TextBlock _kellner = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _info = new TextBlock { FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) };
    /// <summary>
    /// Typed table number, filled by the keypad or the keyboard and read by NummerOeffnen,
    /// TischRetten and NachrichtAnKueche.
    /// </summary>
    private readonly TextBox _nummer = new TextBox { FontSize = 26, MinHeight = 52, Margin = new Thickness(4), TextAlignment = TextAlignment.Center };
    /// <summary>
    /// Index into the configured room list that survives between refreshes; Aktualisieren clamps
    /// it, so a shorter room list cannot leave it out of range.
    /// </summary>
    private int _raum;
    /// <summary>
    /// Ticks trigger a refresh, so durations and sums on the table buttons advance without user
    /// input; the timer starts in the constructor and stops on Closed.
    /// </summary>
    private readonly DispatcherTimer _uhr = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Reads the current context on every access instead of keeping a reference.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    public TischplanFenster()
    {
        Title = "Dalvorio – Tischplan";
        Style = (Style)Application.Current.FindResource("FensterStil");
        WindowState = WindowState.Maximized;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MinWidth = 1024;
        MinHeight = 700;

        var rechts = new StackPanel { Width = 240, Margin = new Thickness(8, 0, 0, 0) };

        // Local helper that creates a left-aligned button, wires the action, appends it to the
        // right column at once and returns it, so callers can restyle or move it.
        Button Knopf(string text, Action aktion, bool haupt = false)
        {
            var knopf = new Button
            {
                Content = text,
                FontSize = 16,
                MinHeight = 50,
                Margin = new Thickness(4, 3, 4, 3),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 4, 12, 4)
            };
            if (haupt) knopf.Style = (Style)FindResource("HauptTaste");
            knopf.Click += (_, _) => aktion();
            rechts.Children.Add(knopf);
            return knopf;
        }

        rechts.Children.Add(new TextBlock { Text = "Tischnummer", FontSize = 15, Margin = new Thickness(4, 0, 0, 0) });
        rechts.Children.Add(_nummer);

        var tasten = new UniformGrid { Columns = 3 };
        // Keypad in reading order for three columns: 7-9, 4-6, 1-3, then backspace, 0 and OK.
        string[] belegung = { "7", "8", "9", "4", "5", "6", "1", "2", "3", "⌫", "0", "OK" };
        foreach (string z in belegung)
        {
            var b = new Button
            {
                Content = z,
                FontSize = 22,
                MinHeight = 52,
                MinWidth = 0,
                Margin = new Thickness(3)
            };
            if (z == "OK") b.Style = (Style)FindResource("HauptTaste");
            b.Click += (_, _) =>
            {
                // Backspace drops the last character, and the length check avoids a range error on
                // empty text. Digits are appended only while the text is shorter than four
                // characters, so the keypad stops at four digits; typing on the keyboard is not
                // limited here.
                if (z == "⌫") _nummer.Text = _nummer.Text.Length > 0 ? _nummer.Text[..^1] : "";
                else if (z == "OK") NummerOeffnen();
                else if (_nummer.Text.Length < 4) _nummer.Text += z;
            };
            tasten.Children.Add(b);
        }
        rechts.Children.Add(tasten);
        rechts.Children.Add(new Border { Height = 10 });
        Knopf("Außer Haus (Tisch 0)", () => TischOeffnen(0));
        Knopf("Offene Tische", OffeneTische);
        Knopf("Tisch retten", TischRetten);
        Knopf("Nachricht an Küche", NachrichtAnKueche);
        var bonReihe = new UniformGrid { Columns = 2 };
        // Both buttons read the last closed sale when clicked, not when they are built. Knopf has
        // already added them to the column, so they are removed again and placed side by side in a
        // two-column row.
        var bonDruck = Knopf("Bon drucken", () => Bondrucker.AufWunschDrucken(this, K.Vorgaenge.LetzterAbgeschlossener()));
        var ebon = Knopf("E-Bon", () => EBonKasse.Zeigen(this, K.Vorgaenge.LetzterAbgeschlossener()));
        rechts.Children.Remove(bonDruck);
        rechts.Children.Remove(ebon);
        foreach (var b in new[] { bonDruck, ebon })
        {
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.Padding = new Thickness(4);
            b.MinWidth = 0;
            bonReihe.Children.Add(b);
        }
        bonDruck.ToolTip = "Den letzten Bon auf Kundenwunsch drucken";
        ebon.ToolTip = "QR-Code zeigen: Der Gast bekommt den letzten Bon aufs Handy";
        rechts.Children.Add(bonReihe);
        Knopf("Bewirtungsbeleg", Bewirtungsbeleg);
        Knopf("Kellnerbericht", Kellnerbericht);
        // Refreshes after the settlement menu closes, because it can change the open tables.
        Knopf("Kassen-Abrechnung", () => { AbrechnungMenue.Zeigen(this); Aktualisieren(); });
        Knopf("Kellner wechseln", KellnerWechseln);
        Knopf("Tischplan schließen", Close);

        var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        kopf.Children.Add(_kellner);
        kopf.Children.Add(_info);

        var links = new DockPanel();
        DockPanel.SetDock(kopf, Dock.Top);
        DockPanel.SetDock(_raumLeiste, Dock.Top);
        links.Children.Add(kopf);
        links.Children.Add(_raumLeiste);

        // Bildlaufknöpfe unter den Tischen, nur sichtbar, wenn nicht alle Tische passen.
        var blaettern = new UniformGrid { Rows = 1, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        var hoch = new Button { Content = "▲ zurück", FontSize = 18, MinHeight = 52, Margin = new Thickness(0, 0, 4, 0) };
        var runter = new Button { Content = "weiter ▼", FontSize = 18, MinHeight = 52 };
        blaettern.Children.Add(hoch);
        blaettern.Children.Add(runter);
        DockPanel.SetDock(blaettern, Dock.Bottom);
        links.Children.Add(blaettern);
        var tischRollen = new ScrollViewer
        {
            Content = _tische,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly
        };
        hoch.Click += (_, _) => tischRollen.PageUp();
        runter.Click += (_, _) => tischRollen.PageDown();
        // Making the table grid at least as tall as the visible area lets the UniformGrid rows
        // stretch over the viewport when only a few tables exist.
        tischRollen.SizeChanged += (_, _) =>
            _tische.MinHeight = tischRollen.ViewportHeight;
        tischRollen.ScrollChanged += (_, _) =>
        {
            // A one-pixel tolerance absorbs layout rounding: the paging row shows only when the
            // content overflows by more than a pixel, "up" is disabled at the top and "down" at
            // the bottom.
            blaettern.Visibility = tischRollen.ScrollableHeight > 1 ? Visibility.Visible : Visibility.Collapsed;
            hoch.IsEnabled = tischRollen.VerticalOffset > 1;
            runter.IsEnabled = tischRollen.VerticalOffset < tischRollen.ScrollableHeight - 1;
        };
        links.Children.Add(tischRollen);

        var stamm = new Grid { Margin = new Thickness(8) };
        stamm.ColumnDefinitions.Add(new ColumnDefinition());
        // The right column takes its auto width from the 240-wide stack, and the left column gets
        // the rest.
        stamm.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var rechtsRolle = new ScrollViewer
        {
            Content = rechts,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetColumn(rechtsRolle, 1);
        stamm.Children.Add(links);
        stamm.Children.Add(rechtsRolle);
        Content = stamm;

        // Enter in the number box does the same as the OK key.
        _nummer.KeyDown += (_, e) => { if (e.Key == Key.Enter) NummerOeffnen(); };
        // The customer display opens once the window has loaded and closes in the Closed handler.
        Loaded += (_, _) => { Kundendisplay.Oeffnen(this); Aktualisieren(); _nummer.Focus(); };
        Activated += (_, _) => Aktualisieren();
        _uhr.Tick += (_, _) => Aktualisieren();
        _uhr.Start();
        Closed += (_, _) => { _uhr.Stop(); Kundendisplay.Schliessen(); };
    }

    /// <summary>
    /// Reads the gastro settings anew on each access; methods that need them several times copy
    /// them into a local e first.
    /// </summary>
    private Kasse.Core.Gastro.GastroEinstellungen E => K.Stamm.GastroEinstellungen();

    private void Aktualisieren()
    {
        var e = E;
        string kellner = K.Angemeldet?.Anzeige ?? "—";
        _kellner.Text = "Kellner: " + kellner;

        // Keyed by table number so every table button can look up its open order; while a guest
        // pays separately a table has two, and like OffenerTisch the first opened one is taken.
        var offene = K.Vorgaenge.OffeneTische().GroupBy(v => v.TischNr!.Value).ToDictionary(g => g.Key, g => g.First());
        // Count and sum cover the one order per table that was chosen above.
        _info.Text = offene.Count == 0
            ? "keine offenen Tische"
            : $"{offene.Count} offene Tische, zusammen {Hilfen.Euro(offene.Values.Sum(v => v.SummeCent))} €";

        // Example: with 3 rooms and _raum at 5 the clamp gives 2; with no rooms Math.Max(0, -1)
        // gives 0, so _raum becomes 0.
        _raum = Math.Clamp(_raum, 0, Math.Max(0, e.Raeume.Count - 1));
        _raumLeiste.Children.Clear();
        // At least one column, so the bar keeps a valid column count when no rooms are configured.
        _raumLeiste.Columns = Math.Max(1, e.Raeume.Count);
        for (int r = 0; r < e.Raeume.Count; r++)
        {
            var raum = e.Raeume[r];
            int belegt;
            // Counts the room's table numbers that have an open order, and this count appears in
            // parentheses on the room button. If the range throws, the room shows no count instead
            // of breaking the whole refresh.
            try { belegt = raum.Nummern().Count(offene.ContainsKey); }
            catch (ArgumentException) { belegt = 0; }   // kaputter Tischbereich in der Konfiguration
            // A copy per iteration, because the for variable is shared by all iterations and the
            // click lambda would otherwise see its final value.
            int gewaehlt = r;
            var knopf = new Button
            {
                Content = belegt > 0 ? $"{raum.Name}  ({belegt})" : raum.Name,
                FontSize = 18,
                MinHeight = 52,
                Margin = new Thickness(0, 0, 4, 0),
                FontWeight = r == _raum ? FontWeights.Bold : FontWeights.Normal
            };
            if (r == _raum) knopf.Style = (Style)FindResource("HauptTaste");
            // Choosing a room stores its index and rebuilds everything, so the room highlight and
            // the table grid change together.
            knopf.Click += (_, _) => { _raum = gewaehlt; Aktualisieren(); };
            _raumLeiste.Children.Add(knopf);
        }

        _tische.Children.Clear();
        // Without rooms the table grid stays empty.
        if (e.Raeume.Count == 0) return;
        IReadOnlyList<int> nummern;
        try { nummern = e.Raeume[_raum].Nummern(); }
        catch (ArgumentException) { nummern = Array.Empty<int>(); }
        // Aims for a grid wider than tall. Example: 20 tables give ceil(sqrt(32)) = 6 columns.
        // With no tables Math.Max(1, …) gives ceil(1.26) = 2, which the clamp raises to 3, and the
        // clamp limits large rooms to 10 columns.
        int spalten = (int)Math.Ceiling(Math.Sqrt(Math.Max(1, nummern.Count) * 1.6));
        _tische.Columns = Math.Clamp(spalten, 3, 10);

        // One timestamp for all buttons keeps the durations consistent within a refresh.
        DateTimeOffset jetzt = DateTimeOffset.UtcNow;
        foreach (int nr in nummern)
        {
            offene.TryGetValue(nr, out Vorgang? o);
            var inhalt = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            inhalt.Children.Add(new TextBlock
            {
                Text = e.Tischname(nr), FontSize = 22, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            });
            if (o != null)
            {
                inhalt.Children.Add(new TextBlock
                {
                    Text = Hilfen.Euro(o.SummeCent) + " €", FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                var dauer = jetzt - o.EroeffnetUtc;
                int minuten = (int)dauer.TotalMinutes;
                // Under an hour the duration shows as "n Min.", otherwise as hours:minutes; for
                // example 135 minutes show as "2:15 Std.".
                string dauerText = minuten < 60 ? $"{minuten} Min." : $"{minuten / 60}:{minuten % 60:00} Std.";
                // The guest count is appended only when the order has one.
                string gaesteZeile = dauerText + (o.Gaeste is { } g ? $" · {g} Gäste" : "");
                inhalt.Children.Add(new TextBlock
                {
                    Text = gaesteZeile, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center
                });
                if (o.TischKellner is { } name)
                    inhalt.Children.Add(new TextBlock
                    {
                        Text = name, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center
                    });
            }
            var b = new Button
            {
                Content = inhalt,
                MinHeight = 96,
                MinWidth = 0,
                Margin = new Thickness(4),
                Padding = new Thickness(4)
            };
            // Open tables are coloured: highlighted when their waiter text equals the signed-in
            // waiter's display name, otherwise in the border colour. Free tables keep the default
            // background.
            if (o != null)
                b.Background = (System.Windows.Media.Brush)FindResource(
                    o.TischKellner == kellner ? "AkzentHell" : "Rand");
            int tisch = nr;
            // Each button captures its own table number for the click.
            b.Click += (_, _) => TischOeffnen(tisch);
            _tische.Children.Add(b);
        }
    }

    private void NummerOeffnen()
    {
        // Empty or non-numeric input shows an error and leaves the text in place; on success the
        // field is cleared before the table is opened.
        if (!int.TryParse(_nummer.Text, out int tisch)) { Hilfen.Fehler(this, new ArgumentException("Bitte eine Tischnummer eintippen.")); return; }
        _nummer.Text = "";
        TischOeffnen(tisch);
    }

    private void TischOeffnen(int nr)
    {
        // Without a signed-in waiter the login dialog comes first, and the method stops if still
        // nobody is signed in afterwards.
        if (K.Angemeldet == null) { KellnerWechseln(); if (K.Angemeldet == null) return; }
        var fenster = KassenFenster.FuerTisch(this, nr);
        // If no sale window comes back, nothing else happens, not even a refresh.
        if (fenster == null) return;
        fenster.ShowDialog();
        K.StatusMelden();
        // After the modal sale window closes, the status is reported, the login dialog runs again
        // when the setting asks for sign-off after each table, and the plan is refreshed.
        if (E.NachTischAbmelden) KellnerWechseln();
        Aktualisieren();
        _nummer.Focus();
    }

    private void KellnerWechseln()
    {
        var dlg = new AnmeldeFenster { Owner = this };
        // A cancelled login leaves the current waiter unchanged.
        if (dlg.ShowDialog() != true) return;
        K.Angemeldet = dlg.Bediener;
        K.StatusMelden();
        Aktualisieren();
    }

    /// Storniert den zuletzt abgerechneten Beleg eines Tisches und bucht seine
    /// Zeilen wieder auf den Tisch, der danach geöffnet wird.
    private async void TischRetten()
    {
        // Checks the permission before any input is asked for.
        if (!K.Darf(Kasse.Core.Stammdaten.Recht.Nachstorno))
        { Hilfen.Fehler(this, new UnauthorizedAccessException("Tisch retten storniert den letzten Beleg. Dafür fehlt die Berechtigung (Schichtleiter oder Chef).")); return; }
        // A typed number is used when present, otherwise the user is asked. The field is cleared
        // either way, and a null answer means the prompt was cancelled.
        string? antwort = _nummer.Text.Length > 0 ? _nummer.Text
            : Hilfen.Abfragen(this, "Tisch retten", "Welcher Tisch? Der zuletzt abgerechnete Beleg wird storniert und die Zeilen kommen wieder auf den Tisch.", "");
        _nummer.Text = "";
        if (antwort == null) return;
        if (!int.TryParse(antwort, out int nr)) { Hilfen.Fehler(this, new ArgumentException("Bitte eine Tischnummer eingeben.")); return; }
        try
        {
            var kassiervorgang = new Kasse.Core.Verkauf.Kassiervorgang(K.Vorgaenge, K.Stamm);
            // The table has to be open in a Kassiervorgang before its last receipt can be reversed
            // onto it.
            kassiervorgang.TischOeffnen(nr, K.Angemeldet.Anzeige, zuordnungPruefen: false, alleTische: true);
            // A table without a closed receipt throws here, and the catch below shows the message.
            var beleg = K.Vorgaenge.LetzterBelegDesTisches(nr)
                ?? throw new InvalidOperationException(
                    $"Für {E.Tischname(nr)} gibt es keinen abgerechneten Beleg.");
            // Answering No returns from inside the try, which also skips the refresh at the end.
            if (MessageBox.Show(this, $"Bon {beleg.BonNr} über {Hilfen.Euro(beleg.SummeCent)} € stornieren und die Zeilen wieder auf {E.Tischname(nr)} buchen?", "Tisch retten", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Reverses the receipt and leaves the table, prints the sale that is now last closed
            // (if any), then opens the table in the normal sale window so the restored lines can
            // be worked on.
            await kassiervorgang.TischRetten();
            await kassiervorgang.TischVerlassen();
            if (K.Vorgaenge.LetzterAbgeschlossener() is { } g) Bondrucker.Drucken(this, g);
            TischOeffnen(nr);
        }
        catch (Exception ex) { Hilfen.Fehler(this, ex); }
        // Runs after success or after a displayed error, but not after the user declines.
        Aktualisieren();
    }

    /// Der Überblick des Service: alle offenen Tische zum Öffnen, dazu das
    /// Bar-Abrechnen aller offenen Tische.
    private void OffeneTische()
    {
        var e = E;
        // Each list item keeps its table number in Tag, which "Tisch öffnen" reads back.
        var liste = new ListBox { FontSize = 18, Height = 420, Margin = new Thickness(0, 0, 0, 8) };
        void Fuellen()
        {
            liste.Items.Clear();
            foreach (var t in K.Vorgaenge.OffeneTische())
                liste.Items.Add(new ListBoxItem
                {
                    Tag = t.TischNr,
                    Content = $"{e.Tischname(t.TischNr!.Value),-14}  {Hilfen.Euro(t.SummeCent),10} €   seit {TimeZoneInfo.ConvertTime(t.EroeffnetUtc, K.Zeitzone):HH:mm}   {t.TischKellner}",
                    FontFamily = new System.Windows.Media.FontFamily("Consolas")
                });
        }
        // Fuellen fills the list now and again after the cash settlement, so the list shows what
        // is still open.
        Fuellen();
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel("Offene Tische", 20));
        panel.Children.Add(liste);
        var dlg = Dialog.Fenster(this, "Offene Tische", panel, 760);
        var reihe = new UniformGrid { Rows = 1 };
        reihe.Children.Add(Dialog.Taste("Tisch öffnen", (_, _) =>
        {
            // Does nothing unless an item with an integer Tag is selected. The list dialog closes
            // before the table opens, so the sale window does not stack on top of it.
            if (liste.SelectedItem is not ListBoxItem { Tag: int nr }) return;
            dlg.Close();
            TischOeffnen(nr);
        }, haupt: true, schrift: 18));
        reihe.Children.Add(Dialog.Taste("Alle bar abrechnen", async (_, _) =>
        {
            // The cash settlement of all tables needs the closing permission.
            if (!K.Darf(Kasse.Core.Stammdaten.Recht.ZAbschluss))
            { Hilfen.Fehler(dlg, new UnauthorizedAccessException("Dafür fehlt die Berechtigung (Kassenabschluss)."));
                return; }
            // Snapshot taken once, so the confirmation's count and sum refer to the same tables
            // the loop then processes.
            var offene = K.Vorgaenge.OffeneTische();
            if (offene.Count == 0) return;
            if (MessageBox.Show(dlg, $"Alle {offene.Count} offenen Tische ({Hilfen.Euro(offene.Sum(v => v.SummeCent))} €) bar abrechnen?\nDas sollte nur nach Geschäftsschluss geschehen, wenn das Geld in der Kasse ist.",
                "Offene Tische", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try
            {
                foreach (var v in offene)
                {
                    var kassiervorgang = new Kasse.Core.Verkauf.Kassiervorgang(K.Vorgaenge, K.Stamm);
                    // A fresh Kassiervorgang per table keeps the state of one table from leaking into
                    // the next.
                    kassiervorgang.TischOeffnen(v.TischNr!.Value, K.Angemeldet!.Anzeige, zuordnungPruefen: false, alleTische: true);
                    // Skips the table when the Kassiervorgang holds no current sale after opening.
                    if (kassiervorgang.Aktuell == null) continue;
                    // Nothing owed, or a negative balance after existing payments, only leaves the
                    // table. Any other balance, including a negative one without payments, is paid
                    // in cash before leaving.
                    if (kassiervorgang.OffenCent == 0 || (kassiervorgang.Aktuell.Zahlungen.Count > 0 && kassiervorgang.OffenCent < 0))
                        await kassiervorgang.TischVerlassen();   // nichts offen: nur den Tisch verlassen
                    else { await kassiervorgang.Bar(null); await kassiervorgang.TischVerlassen(); }
                }
            }
            catch (Exception ex) { Hilfen.Fehler(dlg, ex); }
            Fuellen();
            K.StatusMelden();
        }, schrift: 18));
        reihe.Children.Add(Dialog.Taste("Schließen", (_, _) => dlg.Close(), schrift: 18));
        panel.Children.Add(reihe);
        dlg.ShowDialog();
        // Refreshes the plan once the dialog has closed.
        Aktualisieren();
    }

    private void Kellnerbericht()
    {
        // Without a signed-in waiter the report is skipped silently.
        if (K.Angemeldet?.Anzeige is not string kellner) return;
        // The settings derive the report day's start from the current local time in the register's
        // zone, and the zone's offset at that moment turns it back into a DateTimeOffset.
        DateTime tag = E.BerichtstagBeginn(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone).DateTime);
        var von = new DateTimeOffset(tag, K.Zeitzone.GetUtcOffset(tag));
        // Abgeschlossene is called with 5000; the result keeps only completed, non-training sales
        // closed since the day's start.
        var abgeschlossene = K.Vorgaenge.Abgeschlossene(5000)
            .Where(v => v.Status == VorgangStatus.Abgeschlossen && !v.Training && v.AbgeschlossenUtc >= von).ToList();
        string text = Kasse.Core.Abschluss.Auswertungen.Kellnerbericht(abgeschlossene,
            K.Vorgaenge.OffeneTische(), kellner, von, TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, K.Zeitzone));
        // Shows the report text with a print action that prints the same text.
        Hilfen.TextZeigen(this, "Kellnerbericht", text, w => Bondrucker.TextDrucken(w, text, false));
    }

    /// Bewirtungsbeleg für den zuletzt abgerechneten Beleg: eine Kopie des Bons
    /// mit angehängtem Bewirtungsformular.
    private void Bewirtungsbeleg()
    {
        var letzter = K.Vorgaenge.LetzterAbgeschlossener();
        // Only a sale with status Abgeschlossen is accepted.
        if (letzter == null || letzter.Status != VorgangStatus.Abgeschlossen)
        { Hilfen.Fehler(this, new InvalidOperationException("Es gibt noch keinen abgerechneten Beleg.")); return; }
        if (MessageBox.Show(this,
                $"Bewirtungsbeleg zu Bon {letzter.BonNr} (" +
                    $"{(letzter.TischNr is { } tx ? E.Tischname(tx) : "ohne Tisch")}, " +
                    $"{Hilfen.Euro(letzter.SummeCent)} €) drucken?",
                "Bewirtungsbeleg", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var e = K.Stamm.BelegEinstellungen();
        // The copy is built from the normal receipt lines, a centred "*** KOPIE ***" line is put
        // first and the form is appended after them.
        var zeilen = Kasse.Core.Beleg.Belegdruck.Zeilen(letzter, e.Firma, K.Zeitzone, simulatorTse: true, e).ToList();
        zeilen.Insert(0, new Kasse.Core.Beleg.DruckZeile(Kasse.Core.Beleg.DruckArt.Mittig, "*** KOPIE ***"));
        zeilen.AddRange(Kasse.Core.Beleg.Belegdruck.Bewirtungsformular(e.Zeichen));
        Bondrucker.ZeilenDrucken(this, zeilen, "Bewirtungsbeleg");
    }

    /// Freitext an einen der Küchendrucker schicken.
    private void NachrichtAnKueche()
    {
        var e = E;
        string? text = Hilfen.Abfragen(this, "Nachricht an Küche", "Text für die Küche (z. B. „Tisch 5 bitte mit dem Hauptgang warten“):", "");
        // An empty or blank text, or a cancelled prompt, ends the method.
        if (string.IsNullOrWhiteSpace(text)) return;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Dialog.Titel("An welchen Drucker?", 20));
        var dlg = Dialog.Fenster(this, "Nachricht an Küche", panel, 460);
        // Printer numbers start at 1: the entry at index n-1 is sent as number n. Entries without
        // a name get no button but still use up their number.
        for (int n = 1; n <= e.Drucker.Count; n++)
        {
            int nr = n;
            var k = e.Drucker[n - 1];
            if (string.IsNullOrWhiteSpace(k.Name)) continue;
            panel.Children.Add(Dialog.Taste(k.Name, (_, _) =>
            {
                // A numeric table field is passed as the table, otherwise null; the field is not
                // cleared here. The dialog closes only when sending succeeds, and errors are shown
                // over the dialog.
                try { KuechenDruck.Nachricht(dlg, nr, text, int.TryParse(_nummer.Text, out int tx) ? tx : null, K.Angemeldet?.Anzeige); dlg.Close(); }
                catch (Exception ex) { Hilfen.Fehler(dlg, ex); }
            }, schrift: 18).Mit(b => b.Margin = new Thickness(0, 4, 0, 0)));
        }
        dlg.ShowDialog();
    }
}

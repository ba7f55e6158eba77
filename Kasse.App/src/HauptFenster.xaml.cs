/*
 * Runs the main window from start-up to shutdown. On load it works through a fixed sequence:
 * first-run setup, login, closing transactions left open by an abnormal shutdown, collecting
 * one-time notices, starting the backup and licence/update timers, an optional business-type
 * setup, and finally the configured start mode. Almost every menu handler goes through MitRecht,
 * which checks the logged-in user's right before opening a dialog. The red notice panel is never
 * edited in place: HinweiseAktualisieren clears it and rebuilds it from current state, using
 * Hinweis to draw each box. The static context K and the two flags below are the state shared
 * between handlers.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Kasse.Core;
using Kasse.Core.Beleg;
using Kasse.Core.Journal;
using Kasse.Core.Lizenz;
using Kasse.Core.Sicherung;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Set to true right before closing whenever the exit confirmation must not appear: first-run
    /// setup cancelled, failed login, or the user already confirmed. BeimSchliessenFragen reads it.
    /// </summary>
    private bool _ohneFrage;
    /// <summary>
    /// Guards UpdateAnbietenEinmal so a ready update is actively offered at most once for the life
    /// of this window. After that it only shows up in the notice panel.
    /// </summary>
    private bool _updateAngeboten;

    /// <summary>
    /// The menu item's Tag carries "Art" or "Art:n". For example, "Artikel:12" gives art Artikel
    /// and historie 12, while plain "Artikel" gives historie null. If the sender is not a MenuItem
    /// or has no string Tag, Artikel is used. An unknown name makes Enum.Parse throw.
    /// </summary>
    private void AuswertungOeffnen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () =>
        {
            var teile = ((sender as MenuItem)?.Tag as string
                ?? nameof(Kasse.Core.Abschluss.AuswertungArt.Artikel)).Split(':');
            var art = Enum.Parse<Kasse.Core.Abschluss.AuswertungArt>(teile[0]);
            // A second part that is not a number gives null instead of an error, so "Artikel:x"
            // behaves like "Artikel".
            int? historie = teile.Length > 1 && int.TryParse(teile[1], out var wert) ? wert : null;
            BerichtFenster.Oeffnen(this, art, historie);
        });

    private void KassenberichtZeitraumZeigen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () => KassenberichtZeitraum.Zeigen(this));

    private void ZAbschluesseZeigen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () =>
            new ZAbschluesseFenster { Owner = this }.ShowDialog());

    private void BonuspunkteZeigen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Kundendaten, () =>
            new BonusFenster { Owner = this }.ShowDialog());

    private void ZaehllisteZeigen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () => LagerListen.Zaehlliste(this));

    private void LagerbewertungZeigen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () => LagerListen.Lagerbewertung(this));

    /// <summary>
    /// Shorthand for the current context. Each use reads KassenKontext.Aktuell again; the value is
    /// not cached in the window.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    // Hinweiskästchen, die erst nach dem Laden einmalig gezeigt werden sollen
    private readonly List<(string Titel, string Text)> _einmaligeHinweise = [];

    /// <summary>
    /// The subscription to StatusGeaendert means StatusAktualisieren may be called from other
    /// threads, which is why it marshals through the Dispatcher.
    /// </summary>
    public HauptFenster()
    {
        InitializeComponent();
        KopfZeigen();
        K.StatusGeaendert += StatusAktualisieren;

        Rueckmeldung.Anmelden(K.Stamm);
    }

    /// <summary>
    /// This is an async void event handler, so the window is already visible while the dialogs here
    /// run. The update search starts first so it runs alongside login and setup. Each early return
    /// closes the window without the exit question.
    /// </summary>
    private async void BeimLaden(object sender, RoutedEventArgs e)
    {
        // The first refresh happens before anyone logs in, so the status bar shows "nicht
        // angemeldet" until login succeeds.
        StatusAktualisieren();

        // Die Updatesuche läuft sofort los, blockiert aber nie den Start.
        // Kommt das Ergebnis nicht rechtzeitig, wird der Hinweis im Hintergrund
        // nachgereicht (UpdateImHintergrund).
        var updateSuche = Aktualisierung.SuchenAsync();

        // Erster Start: Betriebsart, Firmendaten, Kasse, Admin – in einem Zug.
        if (K.Stamm.Bediener().Count == 0)
        {
            // Having no operators at all is treated as the very first start. Cancelling the
            // first-run dialog ends the program instead of continuing without an admin.
            if (new ErsterStartFenster { Owner = this }.ShowDialog() != true)
            {
                OhneFrageSchliessen();
                return;
            }
        }

        // Anmelden
        if (!Anmelden())
        {
            OhneFrageSchliessen();
            return;
        }

        // War das Programm gestartet, als das Gerät abgeschaltet wurde, liegt der
        // letzte Vorgang offen herum. Jetzt wird er ordnungsgemäß als Abbruch
        // abgeschlossen, bevor irgendetwas anderes läuft.
        try
        {
            // Wiederanlauf reports how many open transactions it closed as aborts, and a notice
            // appears only when that count is above zero. A failure does not stop start-up: its
            // message becomes the text of the same notice.
            var vomLetztenMal = await K.Vorgaenge.Wiederanlauf();
            if (vomLetztenMal > 0)
                _einmaligeHinweise.Add((
                    "Kassova wurde zuletzt nicht normal beendet",
                    $"{vomLetztenMal} angefangene Vorgänge vom letzten Mal wurden ordnungsgemäß als Abbruch abgeschlossen. Sie müssen nichts weiter tun."));
        }
        catch (Exception ex)
        {
            _einmaligeHinweise.Add(("Kassova wurde zuletzt nicht normal beendet", ex.Message));
        }

        // Refreshed again after recovery, so the TSE indicator shows the state left behind by
        // Wiederanlauf.
        StatusAktualisieren();

        // Bestellempfang aktualisieren; wartende Online-Bestellungen melden.
        BestellEmpfang.Aktualisieren();
        // Checked after BestellEmpfang.Aktualisieren, so orders that arrived during that refresh
        // are counted too.
        if (K.Bestellungen.Wartende().Count > 0)
            _einmaligeHinweise.Add((
                "Online-Bestellungen warten",
                "Es warten noch Online-Bestellungen auf das Kassieren. Bitte unter Kasse → Online-Bestellungen nachsehen."));

        // First build of the notice panel. One-time notices added after this point, such as the
        // restore notice below, appear the next time the panel is rebuilt.
        HinweiseAktualisieren();

        // An die beantragte, noch fehlende Steuernummer erinnern.
        SteuernummerErinnern();

        // Lizenz im Hintergrund prüfen
        _ = LizenzImHintergrund();

        // A non-null value is the folder holding the data from before a restore. The pattern binds
        // it to vorher for the message.
        if (K.ZurueckgespieltAlteDaten is { } vorher)
            _einmaligeHinweise.Add((
                "Die Datensicherung wurde zurückgespielt",
                $"Kassova arbeitet jetzt mit den Daten aus der Sicherung. Ihre vorherigen Daten liegen unverändert im Ordner {vorher}. Bitte einmal unter Büro → Journal prüfen kontrollieren, ob alles in Ordnung ist."));

        // Ausstehende Datensicherung außer Haus still nachholen.
        SicherungAusserHaus.Geaendert += HinweiseAktualisieren;
        // The Geaendert subscription comes before the silent catch-up, so a status change caused
        // by the catch-up already redraws the notices.
        SicherungAusserHaus.StillNachholen();

        // Im Betrieb regelmäßig nachsehen: Ein Stick, der während der Öffnungszeit
        // eingesteckt wird, soll auch ohne Neustart genutzt werden. Einmal je
        // Minute, und das auch nur, wenn etwas aussteht.
        var sicherungsTakt = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Counts timer ticks since start-up. Online catch-up runs only when the count is a
        // multiple of 30, i.e. at minutes 30, 60, 90 and so on. USB catch-up is tried on every
        // tick while something is pending.
        var minuten = 0;
        sicherungsTakt.Tick += (_, _) =>
        {
            minuten++;
            try
            {
                // The status is read once per tick, so both checks below work from the same
                // snapshot.
                var status = SicherungAusserHaus.Status;
                // Notices are redrawn only when UsbNachholen reports that it actually backed up. A
                // tick with no stick inserted changes nothing on screen.
                if (status.UsbAusstehendSeit.HasValue && SicherungAusserHaus.UsbNachholen())
                    HinweiseAktualisieren();
                // Online nicht minütlich: alle halbe Stunde genügt.
                if (status.OnlineAusstehendSeit.HasValue && minuten % 30 == 0)
                    SicherungAusserHaus.OnlineNachholen();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                /* Stick kurz nicht erreichbar: nächste Runde probieren */
            }
        };
        sicherungsTakt.Start();

        // Lizenz und Updates regelmäßig im Blick behalten
        var pruefungsTakt = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        // Every six hours: first a licence check, then a fresh update search. Awaiting the search
        // refreshes the notices if an update turns up.
        pruefungsTakt.Tick += async (_, _) =>
        {
            await LizenzImHintergrund();
            await UpdateImHintergrund(Aktualisierung.SuchenAsync());
        };
        pruefungsTakt.Start();

        // True means the business type was set up just now, including the first-setup dialog. The
        // start-mode choice and the active update offer are skipped; the search result is only
        // picked up in the background.
        if (BetriebsartFragen())
        {
            UpdateImHintergrund(updateSuche);
            return;
        }

        // Updatesuche: gestartet wurde sie schon beim Laden. Kam die
        // Antwort nicht rechtzeitig, wird sie im Hintergrund nachgereicht.
        await Task.WhenAny(updateSuche, Task.Delay(TimeSpan.FromSeconds(3)));
        // Waits at most three seconds for the search started at load. For example, an answer after
        // one second leads to a notice rebuild and possibly the active offer; an answer after five
        // seconds is handled by UpdateImHintergrund instead.
        if (updateSuche.IsCompleted)
        {
            // If the active offer returns true, the handler stops here and the start mode below is
            // not applied.
            HinweiseAktualisieren();
            // Ein bereitstehendes Update darf nie nur im Hinweiskasten versauern:
            // einmal je Programmstart aktiv anbieten.
            if (UpdateAnbietenEinmal()) return;
        }
        else
        {
            UpdateImHintergrund(updateSuche);
        }

        // Je nach Startmodus gleich in die Kasse
        if (!K.Darf(Recht.Verkaufen)) return;
        // StartWirksam decides what happens. With Fragen the user chooses through StartAuswahl.
        // Only the result Kasse opens the till; any other value leaves the user on the main
        // window. Users without the Verkaufen right never get this far.
        var start = K.Stamm.KassenEinstellungen().StartWirksam;
        if (start == Kasse.Core.Verkauf.Startmodus.Fragen)
            start = StartAuswahl.Zeigen(this);
        if (start == Kasse.Core.Verkauf.Startmodus.Kasse)
            Kassenmaske(this, e);
    }

    /// <summary>
    /// Returns false when the login dialog is not confirmed. On success, the chosen operator
    /// becomes K.Angemeldet and StatusMelden lets listeners such as the status bar update.
    /// </summary>
    private bool Anmelden()
    {
        var anmeldung = new AnmeldeFenster { Owner = this };
        if (anmeldung.ShowDialog() != true) return false;
        K.Angemeldet = anmeldung.Bediener;
        K.StatusMelden();
        return true;
    }

    /// <summary>
    /// The user is cleared and announced first, so the status bar shows nobody logged in while the
    /// login dialog is open. A cancelled re-login closes the program without the exit question.
    /// </summary>
    private void Abmelden(object sender, RoutedEventArgs e)
    {
        K.Angemeldet = null;
        K.StatusMelden();
        if (!Anmelden()) OhneFrageSchliessen();
    }

    private void OhneFrageSchliessen()
    {
        _ohneFrage = true;
        Close();
    }

    /// <summary>
    /// No question is asked when the flag is set, when the dispatcher is shutting down, or when
    /// App.OhneBeendenFrage is set. A confirmed question sets the flag, so a repeated Close does
    /// not ask again; a declined one cancels the close.
    /// </summary>
    private void BeimSchliessenFragen(object sender, CancelEventArgs e)
    {
        if (_ohneFrage || Dispatcher.HasShutdownStarted || App.OhneBeendenFrage) return;

        if (BeendenAbfrage.Zeigen(this)) _ohneFrage = true;
        else e.Cancel = true;
    }

    /// <summary>
    /// Order matters here. Incoming orders are stopped first, then data is saved (only if someone
    /// is logged in), then a pending USB backup is tried. The context is disposed last because
    /// every earlier step still uses it. Errors from saving or the USB catch-up are swallowed so
    /// Dispose still runs.
    /// </summary>
    private void BeimSchliessen(object sender, EventArgs e)
    {
        // Keine Bestellungen mehr annehmen.
        BestellEmpfang.Stoppen();
        try { if (K.Angemeldet != null) K.Sichern(); } catch { /* beim Beenden nicht erzwingbar */ }
        try { SicherungAusserHaus.UsbNachholen(); } catch { /* beim Beenden wird nicht gewartet */ }
        K.Dispose();
    }

    /// <summary>
    /// The window is disabled while the backup runs, which prevents a second start from the menu.
    /// The finally block re-enables it and redraws the notices whatever the outcome. Only the
    /// listed exception types are shown as a message; others propagate out of this async void
    /// handler.
    /// </summary>
    private async void JetztSichern(object sender, RoutedEventArgs e)
    {
        try
        {
            IsEnabled = false;
            var ergebnis = await SicherungAusserHaus.Sichern(true);
            // The backup counts as a success only when neither the USB part nor the online part
            // reported an error. The result picks the message icon.
            var erfolg = ergebnis.UsbFehler == null && ergebnis.OnlineFehler == null;

            // The extra warning appears only when backups are kept locally and no off-site target
            // is configured.
            MessageBox.Show(this,
                SicherungAusserHaus.Zusammenfassung(ergebnis)
                + (K.SicherungNurLokal && !SicherungAusserHaus.Einstellungen.AusserHaus
                    ? "\n\nAchtung: Die Sicherung liegt auf derselben Festplatte wie die Kassendaten."
                    : ""),
                "Datensicherung", MessageBoxButton.OK,
                erfolg ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or SicherungFehler)
        {
            MessageBox.Show(this, "Die Datensicherung hat leider nicht geklappt:\n\n" + ex.Message,
                "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsEnabled = true;
            HinweiseAktualisieren();
        }
    }

    private void SicherungEinrichten(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new SicherungFenster { Owner = this }.ShowDialog();
            // Backup settings feed the backup warnings, so the panel is rebuilt after the dialog.
            HinweiseAktualisieren();
        });

    private void SicherungZurueckspielen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new WiederherstellenFenster { Owner = this }.ShowDialog();
        });

    /// <summary>
    /// Zeigt die Warnungen zur Datensicherung, je nach Lage mit einem Knopf zum
    /// Nachholen (online oder auf den eingesteckten Stick) oder zum Einrichten.
    /// </summary>
    private void SicherungHinweise()
    {
        // Here e is a local variable holding the backup settings, not event arguments.
        var e = SicherungAusserHaus.Einstellungen;
        // A stick counts as present only when USB backup is enabled and a stick folder is found.
        var stickDa = e.UsbAktiv && SicherungAusserHaus.StickOrdner() != null;

        // Each warning gets exactly one button. An online-only warning with a password set gets
        // online backup. A USB-only warning with a password set and a stick present gets stick
        // backup. Every other case, including both kinds at once, no password, or no stick, gets
        // the setup dialog.
        foreach (var warnung in SicherungsRegeln.Warnungen(
                     e, SicherungAusserHaus.Status, SicherungAusserHaus.KennwortDa, stickDa, DateTimeOffset.Now))
        {
            if (warnung.Online && !warnung.Usb && SicherungAusserHaus.KennwortDa)
                Hinweis(warnung.Titel, warnung.Text, "Jetzt online sichern",
                    async () =>
                    {
                        // Runs as an async lambda behind an Action. The notices are redrawn after
                        // the attempt, and the confirmation is shown only on success.
                        var geklappt = await SicherungAusserHaus.OnlineNachholen();
                        HinweiseAktualisieren();
                        if (geklappt) Rueckmeldung.Zeigen(this, true);
                    });
            else if (warnung.Usb && !warnung.Online && SicherungAusserHaus.KennwortDa && stickDa)
                Hinweis(warnung.Titel, warnung.Text, "Jetzt auf Stick sichern",
                    () =>
                    {
                        // A stick that disappears mid-write raises IO errors; these are swallowed
                        // and the notices are still redrawn.
                        try { if (SicherungAusserHaus.UsbNachholen()) Rueckmeldung.Zeigen(this, true); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        HinweiseAktualisieren();
                    });
            else
                Hinweis(warnung.Titel, warnung.Text, "Datensicherung einrichten",
                    () => SicherungEinrichten(this, new RoutedEventArgs()));
        }
    }

    /// <summary>
    /// Goes through Closing, so the exit question applies here as usual.
    /// </summary>
    private void Beenden(object sender, RoutedEventArgs e) => Close();

    private void Ersteinrichtung(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new ErsteinrichtungFenster { Owner = this }.ShowDialog();
            HinweiseAktualisieren();
        });

    private void Kassierer(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new KassiererFenster { Owner = this }.ShowDialog());

    private void Warengruppen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new WarengruppenFenster { Owner = this }.ShowDialog());

    private void Artikel(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new ArtikelFenster { Owner = this }.ShowDialog());

    private void Protokolle(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () =>
            new ProtokollFenster(ProtokollArt.Alles) { Owner = this }.ShowDialog());

    private void DsfinvkExport(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Betriebspruefung, () => DsfinvkDialog.Zeigen(this));

    private void Coupons(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new CouponFenster { Owner = this }.ShowDialog());

    private void Lager(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new LagerFenster { Owner = this }.ShowDialog());

    private void Bestellungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new BestellFenster { Owner = this }.ShowDialog());

    private void Lieferanten(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new LieferantenFenster { Owner = this }.ShowDialog());

    private void Etiketten(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () => EtikettenDruck.Zeigen(this));

    /// <summary>
    /// No right is checked here before the monthly report opens.
    /// </summary>
    private void MonatsberichtZeigen(object sender, RoutedEventArgs e)
        => Monatsbericht.Zeigen(this);

    private void Auswertungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () =>
            new AuswertungFenster { Owner = this }.ShowDialog());

    private void Lastschriften(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Kundendaten, () =>
            LastschriftDialog.Zeigen(this));

    private void Auftraege(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Verkaufen, () =>
            new AuftragFenster { Owner = this }.ShowDialog());

    private void DatevExport(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Berichte, () => DatevDialog.Zeigen(this));

    private void Kunden(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Kundendaten, () =>
            new KundenFenster(false) { Owner = this }.ShowDialog());

    private void Gutscheine(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Gutscheine, () =>
            new GutscheinFenster { Owner = this }.ShowDialog());

    private void OffenePosten(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Kundendaten, () =>
            new OffenePostenFenster { Owner = this }.ShowDialog());

    private void Import(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new ImportFenster { Owner = this }.ShowDialog());

    private void Tastenfeld(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Stammdaten, () =>
            new TastenfeldFenster { Owner = this }.ShowDialog());

    private void BelegEinstellungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new BelegEinstellungenFenster { Owner = this }.ShowDialog();
            HinweiseAktualisieren();
        });

    private void MeldungFinanzamt(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new MeldungFenster { Owner = this }.ShowDialog();
            HinweiseAktualisieren();
        });

    /// <summary>Lizenznehmer und Lizenznummer gehören in den Kopf des Programms,
    /// damit sie jederzeit sichtbar sind; ohne anzeigbare Lizenz verschwindet der
    /// Block ganz.</summary>
    private void LizenzKopfZeigen()
    {
        // IO or access errors while reading the licence leave anzeige null, which hides the whole
        // licence block.
        LizenzAnzeige? anzeige = null;
        try { anzeige = LizenzAnzeige.FuerStartseite(K.Lizenz.Zustand()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Cleared first so repeated calls, after licence changes, do not stack licensee lines.
        KopfLizenznehmer.Children.Clear();
        if (anzeige == null)
        {
            KopfLizenz.Visibility = Visibility.Collapsed;
            return;
        }
        // The first licensee line is set at 20 pt semibold as a heading; every following line uses
        // 15 pt normal weight.
        for (var i = 0; i < anzeige.Lizenznehmer.Count; i++) KopfLizenznehmer.Children.Add(new TextBlock
        {
            Text = anzeige.Lizenznehmer[i],
            FontSize = i == 0 ? 20 : 15,
            FontWeight = i == 0 ? FontWeights.SemiBold : FontWeights.Normal,
        });
        KopfLizenzNummer.Text = anzeige.Nummer;
        KopfLizenz.Visibility = Visibility.Visible;
    }

    private void KopfZeigen()
    {
        KopfVersion.Text = "Version " + SoftwareInfo.Version;
        LizenzKopfZeigen();
        try
        {
            // BeginInit/EndInit with CacheOption OnLoad decodes the image completely at EndInit.
            // That way a missing or broken resource raises its error inside this try, not later
            // during rendering.
            var logo = new System.Windows.Media.Imaging.BitmapImage();
            logo.BeginInit();
            logo.UriSource = new Uri(
                "pack://application:,,,/Kassova;component/Bilder/kassova-logo-gestapelt.png",
                UriKind.Absolute);
            logo.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            logo.EndInit();
            KopfLogo.Source = logo;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or COMException)
        {
            // Grafik fehlt oder ist nicht lesbar: schlicht den Namen zeigen
            KopfLogo.Visibility = Visibility.Collapsed;
            // The text name replaces the hidden logo.
            KopfName.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Das Ergebnis der Updatesuche im Hintergrund abwarten und bei
    /// einem Update die Hinweise neu zeigen.</summary>
    private async Task UpdateImHintergrund(Task<Kasse.Core.Update.UpdateInfo?> suche)
    {
        // The notices are rebuilt only when the search returns an update. Callers start this
        // without awaiting it, so every exception is swallowed here instead of escaping.
        try
        {
            if (await suche != null) HinweiseAktualisieren();
        }
        catch (Exception) { }
    }

    /// <summary>Einmal je Programmstart ein bereitstehendes Update aktiv anbieten.</summary>
    private bool UpdateAnbietenEinmal()
    {
        // Does nothing once an offer has been made, when no update is known, or when the user
        // lacks Einstellungen. The flag is set before the dialog so a re-entrant call cannot offer
        // twice. K.Sichern is passed as a callback for Anbieten to run. The method returns
        // whatever Anbieten returns.
        if (_updateAngeboten || Aktualisierung.Verfuegbar == null || !K.Darf(Recht.Einstellungen))
            return false;
        _updateAngeboten = true;
        return Aktualisierung.Anbieten(this, Aktualisierung.Verfuegbar, () => K.Sichern());
    }

    /// <summary>Ein bereitstehendes Update anbieten.</summary>
    private void UpdateJetzt()
        => MitRecht(Recht.Einstellungen, () =>
        {
            // Rechecks Verfuegbar inside MitRecht, so a missing update does nothing even for an
            // authorised user.
            if (Aktualisierung.Verfuegbar is { } info)
                Aktualisierung.Anbieten(this, info, () => K.Sichern());
        });

    private async void UpdateSuchen(object sender, RoutedEventArgs e)
    {
        // The wait cursor is reset in finally even if the search throws; the exception then leaves
        // this async void handler.
        Cursor = Cursors.Wait;
        Kasse.Core.Update.UpdateInfo? neu;
        try { neu = await Aktualisierung.SuchenAsync(); }
        finally { Cursor = null; }
        HinweiseAktualisieren();

        // A found update goes through UpdateJetzt, which also checks the right. Otherwise the
        // message tells apart a search switched off by the environment variable set to "1" from
        // "already current or server unreachable".
        if (neu != null) UpdateJetzt();
        else MessageBox.Show(this,
            Environment.GetEnvironmentVariable("KASSOVA_UPDATE_AUS") == "1"
                ? "Die Update-Suche ist auf diesem Rechner abgeschaltet."
                : $"Sie haben bereits die neueste Version ({SoftwareInfo.Version}) – " +
                  "oder der Update-Server ist gerade nicht erreichbar (zum Beispiel ohne Internet). Kassova sucht bei jedem Start automatisch wieder.",
            "Nach Updates suchen", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// No right is needed to view the licence. Afterwards the status bar, notices and header are
    /// refreshed because activation can change all three.
    /// </summary>
    private void LizenzZeigen(object sender, RoutedEventArgs e)
    {
        new LizenzFenster { Owner = this }.ShowDialog();
        StatusAktualisieren();
        HinweiseAktualisieren();
        LizenzKopfZeigen();
    }

    /// <summary>
    /// Always rebuilt from scratch in a fixed order: update, one-time notices, backup, licence, tax
    /// number, TSE registration. This makes repeated calls harmless. IO errors in the backup
    /// section only drop that section; the later sections are still drawn.
    /// </summary>
    private void HinweiseAktualisieren()
    {
        Hinweise.Children.Clear();

        // Update steht als Erstes – genau das soll ein Verkäufer sehen und tun.
        if (Aktualisierung.Verfuegbar is { } info)
            Hinweis($"Neue Kassova-Version {info.Version} ist da – bitte aktualisieren",
                "Eine verbesserte Version von Kassova steht für Sie bereit. Das Aktualisieren dauert nur ein bis zwei Minuten, Ihre Kassendaten und Einstellungen bleiben vollständig erhalten. Am besten jetzt, wenn gerade nicht kassiert wird, oder nach dem Tagesabschluss.",
                "Jetzt aktualisieren", UpdateJetzt);

        // Entries are never removed from this list, so the one-time notices reappear on every
        // rebuild for as long as the window lives.
        foreach (var (titel, text) in _einmaligeHinweise)
            Hinweis(titel, text);

        // Datensicherung
        try { SicherungHinweise(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Lizenz
        var lizenz = K.Lizenz.Zustand();
        // Any status other than Gueltig produces the notice, using the licence's own message text.
        if (lizenz.Status != LizenzStatus.Gueltig)
            Hinweis("Bitte die Lizenz prüfen", lizenz.Meldung + " Unter „Lizenz öffnen“ sehen Sie, was zu tun ist.",
                "Lizenz öffnen", () => LizenzZeigen(this, new RoutedEventArgs()));

        // Steuernummer
        var firma = K.Stamm.BelegEinstellungen();
        // The notice text depends on whether an application date was entered.
        if (firma.SteuernummerFehlt)
        {
            if (firma.SteuernummerBeantragtSeit is { } seit)
            {
                // Counts days since the application. For example, applied on 1 March with today 15
                // April gives 45 days, which is above 42, so the follow-up sentence is added.
                var tage = DateOnly.FromDateTime(DateTime.Today).DayNumber - seit.DayNumber;
                Hinweis("Steuernummer nachtragen, sobald sie da ist",
                    $"Sie haben die Steuernummer am {seit:dd.MM.yyyy} beantragt. Kassieren können Sie ganz normal. " +
                    "Nur Rechnungen lassen sich erst drucken, wenn die Nummer eingetragen ist. Tragen Sie sie einfach in den Firmendaten ein, sobald der Brief vom Finanzamt da ist." +
                    (tage > 42 ? $" Der Antrag ist schon {tage} Tage alt. Vielleicht lohnt sich eine kurze Nachfrage beim Finanzamt." : ""),
                    "Firmendaten öffnen", () => BelegEinstellungen(this, new RoutedEventArgs()));
            }
            else
                Hinweis("Bitte die Steuernummer eintragen",
                    "Auf jedem Kassenbon muss Ihre Steuernummer oder USt-IdNr. stehen. Tragen Sie sie bitte in den Firmendaten ein. Haben Sie sie gerade erst beantragt? Dann kreuzen Sie dort „beantragt“ an und tragen sie später nach.",
                    "Firmendaten öffnen", () => BelegEinstellungen(this, new RoutedEventArgs()));
        }

        // TSE-Anmeldung beim Finanzamt
        var meldedaten = K.Stamm.Meldedaten();
        // No registered tills at all produces the new-till notice. Otherwise Offen() lists pending
        // steps as pairs of name and deadline, each shown as a bullet line such as "• Name (bis
        // 30.06.2025)".
        if (meldedaten.Kassen.Count == 0)
        {
            Hinweis("Neue Kasse: bitte innerhalb eines Monats anmelden",
                "Jede Kasse mit TSE wird einmalig beim Finanzamt angemeldet, das ist reine Formsache. Kassova sammelt dafür alle Angaben und erstellt einen fertigen Meldebogen, den Sie Ihrem Steuerberater geben. Dafür haben Sie ab der Anschaffung einen Monat Zeit.",
                "Meldebogen erstellen",
                () => MeldungFinanzamt(this, new RoutedEventArgs()));
        }
        else if (meldedaten.Offen() is { Count: > 0 } offen)
        {
            Hinweis("Kassenanmeldung noch nicht abgeschlossen",
                "Für die Anmeldung beim Finanzamt fehlt noch ein Schritt. Erstellen Sie den Meldebogen und geben Sie ihn Ihrem Steuerberater:\n"
                + string.Join("\n", offen.Select(o => $"• {o.Item1} (bis {o.Item2:dd.MM.yyyy})")),
                "Meldebogen öffnen",
                () => MeldungFinanzamt(this, new RoutedEventArgs()));
        }
    }

    /// <summary>
    /// Builds one red box with three columns: icon, wrapping title and text, and an optional
    /// button. The button appears only when both a label and an action are given. FindResource
    /// throws if the "Schlecht" brush is missing from the resources.
    /// </summary>
    private void Hinweis(string titel, string text, string? knopf = null, Action? aktion = null)
    {
        var rot = (Brush)FindResource("Schlecht");

        var rahmen = new Grid();
        rahmen.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rahmen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rahmen.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var symbol = new Border
        {
            Background = rot, Width = 36, Height = 36,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 16, 0),
            Child = new TextBlock
            {
                Text = "!", Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        rahmen.Children.Add(symbol);

        var textfeld = new StackPanel();
        textfeld.Children.Add(new TextBlock { Text = titel, Foreground = rot, FontSize = 18, FontWeight = FontWeights.Bold });
        textfeld.Children.Add(new TextBlock { Text = text, Foreground = rot, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(textfeld, 1);
        rahmen.Children.Add(textfeld);

        if (knopf != null && aktion != null)
        {
            var schalter = new Button { Content = knopf, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = rot, BorderBrush = rot,
                BorderThickness = new Thickness(2), Background = Brushes.White, FontWeight = FontWeights.SemiBold };
            // The click simply calls the action. Async lambdas passed in as Action therefore run
            // fire-and-forget.
            schalter.Click += (_, _) => aktion();
            Grid.SetColumn(schalter, 2);
            rahmen.Children.Add(schalter);
        }

        // Each box is appended below the previous ones, so the order of calls in
        // HinweiseAktualisieren is the order on screen.
        Hinweise.Children.Add(new Border
        {
            BorderBrush = rot, BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xEC, 0xEA)),
            CornerRadius = new CornerRadius(0), Padding = new Thickness(16, 12, 16, 12),
            Margin = new Thickness(0, 0, 0, 12), Child = rahmen,
        });
    }

    /// <summary>
    /// Erinnert beim Start an eine beantragte, aber noch nicht eingetragene
    /// Steuernummer; ist der Antrag älter als sechs Wochen, als Warnung.
    /// </summary>
    private void SteuernummerErinnern()
    {
        // Only reminds when the number is missing, an application date exists, and the user has
        // Einstellungen. It is called only from BeimLaden, so the message box appears at most once
        // per start.
        var firma = K.Stamm.BelegEinstellungen();
        if (!firma.SteuernummerFehlt
            || firma.SteuernummerBeantragtSeit is not { } seit
            || !K.Darf(Recht.Einstellungen))
            return;

        // Same 42-day limit as the notice panel. Past it, a follow-up sentence is added and the
        // icon changes to a warning.
        var tage = DateOnly.FromDateTime(DateTime.Today).DayNumber - seit.DayNumber;
        MessageBox.Show(this,
            $"Die Steuernummer ist seit {seit:dd.MM.yyyy} beantragt, aber noch nicht eingetragen.\n\n" +
            "Kassieren geht normal weiter. Rechnungen (A4 und E-Rechnung) lassen sich erst drucken, wenn die Nummer eingetragen ist.\n\nBitte unter Einstellungen → Firmendaten eintragen, sobald das Finanzamt sie mitgeteilt hat."
            + (tage > 42 ? "\n\nDer Antrag ist schon über 6 Wochen alt. Bitte beim Finanzamt nachfragen." : ""),
            "Steuernummer", MessageBoxButton.OK,
            tage > 42 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Prüft die Lizenz, wenn es fällig ist, und aktualisiert die Anzeige.</summary>
    private async Task LizenzImHintergrund()
    {
        // Only refreshes the status bar and header when PruefenWennFaellig reports true. All
        // exceptions are swallowed because start-up calls this without awaiting it.
        try
        {
            if (await K.Lizenz.PruefenWennFaellig())
            {
                StatusAktualisieren();
                LizenzKopfZeigen();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The licence gate comes first. If selling is not allowed, the licence dialog is offered, and
    /// the state is read again afterwards because the dialog may have activated a licence.
    /// </summary>
    private void Kassenmaske(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Verkaufen, () =>
    {
        var lizenz = K.Lizenz.Zustand();
        if (!lizenz.VerkaufErlaubt)
        {
            if (MessageBox.Show(this,
                    lizenz.Meldung + "\n\nJetzt die Lizenz aktivieren bzw. prüfen?",
                    "Lizenz", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                new LizenzFenster { Owner = this }.ShowDialog();
            if (!K.Lizenz.Zustand().VerkaufErlaubt) return;
        }

        // Als Gastro eingerichtet, aber ohne Gastro-Freigabe? Dann nicht
        // blockieren, sondern anbieten, auf Einzelhandel umzustellen.
        var gastro = K.Stamm.GastroEinstellungen();
        // A gastronomy setup without the gastronomy release offers a switch to retail, with No as
        // the default. A failed save is shown and aborts. The settings are then reloaded so
        // IstGastro reflects what was actually stored.
        if (gastro.IstGastro && !GastroFreigabe.Pruefen(this))
        {
            if (MessageBox.Show(this,
                    "Soll Kassova jetzt auf Einzelhandel umgestellt werden? Nach dem Gastro-Upgrade können Sie jederzeit zurück.",
                    "Betriebsart", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try { K.Stamm.GastroEinstellungenSpeichern(gastro with { Betriebsart = Kasse.Core.Gastro.Betriebsart.Einzelhandel }, K.Angemeldet); }
            catch (Exception ex) { Hilfen.Fehler(this, ex); return; }
            gastro = K.Stamm.GastroEinstellungen();
        }

        // Gastro-Betrieb arbeitet am Tischplan, der Rest an der Kassenmaske.
        if (gastro.IstGastro)
            new TischplanFenster { Owner = this }.ShowDialog();
        else new KassenFenster { Owner = this }.ShowDialog();
        // After the till or table plan closes, status and notices are refreshed. A ready update
        // gets its one active offer here if it was not already made at start-up.
        StatusAktualisieren();
        HinweiseAktualisieren();
        UpdateAnbietenEinmal();
    });

    /// <summary>Beim ersten Start die Betriebsart fragen, in der Gastronomie die Räume
    /// dazu, und dann die Ersteinrichtung öffnen. Wirkt nur, solange noch keine
    /// Betriebsart eingerichtet ist.</summary>
    /// <returns>true, wenn die Betriebsart gerade eingerichtet wurde.</returns>
    private bool BetriebsartFragen()
    {
        // A user who is not logged in counts as lacking the right, because the null-conditional
        // call yields null and that is not true.
        var einst = K.Stamm.GastroEinstellungen();
        // Nur solange keine Betriebsart gewählt ist und nur mit dem nötigen Recht.
        if (einst.Betriebsart is not null || K.Angemeldet?.Darf(Recht.Einstellungen) != true) return false;

        var betrieb = BetriebsartDialog.Zeigen(this);
        if (betrieb is null) return false;
        // Rooms are asked for only for gastronomy. If the room dialog returns null, the ?? keeps
        // the previously stored rooms.
        IReadOnlyList<Kasse.Core.Gastro.Raum>? raeume = betrieb == Kasse.Core.Gastro.Betriebsart.Gastronomie
            ? TischAnzahlDialog.Zeigen(this) : null;
        try { K.Stamm.GastroEinstellungenSpeichern(einst with { Betriebsart = betrieb, Raeume = raeume ?? einst.Raeume }, K.Angemeldet); }
        catch (Exception ex) { Hilfen.Fehler(this, ex); return false; }

        // Initial setup opens only after the business type has been saved successfully.
        new ErsteinrichtungFenster { Owner = this }.ShowDialog();
        HinweiseAktualisieren();
        StatusAktualisieren();
        return true;
    }

    private void GastroEinstellungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
        {
            new GastroEinstellungenFenster { Owner = this }.ShowDialog();
            StatusAktualisieren();
        });

    private void EBonEinstellungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
            new EBonEinstellungenFenster { Owner = this }.ShowDialog());

    private void BonHistorieOeffnen(object sender, RoutedEventArgs e)
        => BonHistorie.Zeigen(this);

    private void BestellannahmeEinstellungen(object sender, RoutedEventArgs e)
        => MitRecht(Recht.Einstellungen, () =>
            new BestellannahmeEinstellungenFenster { Owner = this }.ShowDialog());

    private void OnlineBestellungenOeffnen(object sender, RoutedEventArgs e)
        => OnlineBestellungenFenster.Zeigen();

    /// <summary>
    /// Refuses with a message when the current user lacks the right; otherwise it runs the action
    /// directly.
    /// </summary>
    private void MitRecht(Recht recht, Action aktion)
    {
        if (!K.Darf(recht))
        {
            MessageBox.Show(this, "Dafür fehlt Ihnen die Berechtigung. Bitte melden Sie sich mit einem Chef-Zugang an.", "Keine Berechtigung");
            return;
        }
        aktion();
    }

    /// <summary>X-Bericht: Stand des offenen Tages, für den Kassierer.</summary>
    private void XBericht(object sender, RoutedEventArgs e)
        => MitRecht(Recht.XBericht, () =>
        {
            // The X report formats the open day's figures; the print callback receives the window
            // and prints the same text.
            var text = Kasse.Core.Abschluss.Berichte.Text(K.Abschluss.XBericht(), "X-BERICHT (Zwischenstand, kein Abschluss)");
            Hilfen.TextZeigen(this, "X-Bericht", text, w => Bondrucker.TextDrucken(w, text));
        });

    private void JournalPruefen(object sender, RoutedEventArgs e)
    {
        // Reads every journal entry and checks the chain in one pass. No right is checked before
        // this runs.
        var einträge = K.JournalSpeicher.AlleLesen();
        var ergebnis = Journal.Pruefen(einträge);
        if (ergebnis.InOrdnung)
            MessageBox.Show(this,
                "Das Journal ist vollständig und unverändert. " +
                "Alle Einträge sind lückenlos miteinander verkettet.",
                "Journal prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(this,
                "Das Journal ist beschädigt oder wurde verändert:\n\n" + ergebnis.Fehler +
                "\n\nBitte die letzte Datensicherung bereithalten und den Support verständigen.",
                "Journal prüfen", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void TseUmschalten(object sender, RoutedEventArgs e)
    {
        // A checked box means simulated TSE failure, so Verfuegbar is the inverse of the checkbox.
        K.Tse.Verfuegbar = !TseSimulieren.IsChecked;
        StatusAktualisieren();
    }

    private void Ueber(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Kassova\nVersion " + SoftwareInfo.Version + "\nMusterfirma Kassensysteme\n\n" +
            "Entwicklungsstand mit TSE-Simulator – keine gültigen Belege.",
            "Über die Kasse");
    }

    /// <summary>
    /// Dispatcher.Invoke is synchronous, so a caller on another thread waits until the labels are
    /// updated.
    /// </summary>
    private void StatusAktualisieren()
    {
        // Statusmeldungen können aus einem anderen Thread kommen
        Dispatcher.Invoke(() =>
        {
            StatusVersion.Content = "Version " + SoftwareInfo.Version;
            StatusKasse.Content = "Kasse " + KassenKontext.KasseSeriennummer;
            StatusBediener.Content = K.Angemeldet is { } b ? "Bediener: " + b.Anzeige : "nicht angemeldet";

            // The TSE counts as ready only when it is available and the transactions have not
            // marked it as failed; either condition alone turns the indicator red.
            var bereit = K.Tse.Verfuegbar && !K.Vorgaenge.TseAusgefallen;
            StatusTseRahmen.Background = (Brush)FindResource(bereit ? "Gut" : "Schlecht");
            StatusTse.Text = bereit ? "TSE bereit (Simulator)" : "TSE AUSGEFALLEN";
        });
    }
}

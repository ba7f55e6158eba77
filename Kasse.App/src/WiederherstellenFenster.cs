/*
 * Shows a dialog that restores the register's data from a backup, fetched either from an online
 * server or from a local `.ksv` or `.db` file. The two radio buttons pick the source, and
 * `Umschalten` shows only the matching input panel. `Zurueckspielen` then runs the work in order,
 * using a temporary work folder under the data folder. It obtains or decrypts the backup into
 * `sicherung.db`, checks it and asks the user to confirm, then schedules the restore and restarts
 * the application. `Melden` writes all progress and error text to one shared message line.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Sicherung;

namespace Kasse.App;

/// <summary>Datensicherung zurückspielen: aus der Online-Sicherung oder von der Datei.</summary>
internal sealed class WiederherstellenFenster : Window
{
    /// <summary>
    /// Reads `KassenKontext.Aktuell` anew on every access; nothing is cached in this window.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    private readonly RadioButton _quelleOnline, _quelleDatei;
    private readonly StackPanel _online, _datei;
    private readonly TextBox _server, _schluessel, _dateiFeld;
    private readonly ListBox _liste;
    private readonly PasswordBox _kennwort;
    private readonly TextBlock _meldung;

    public WiederherstellenFenster()
    {
        Title = "Dalvorio – Datensicherung zurückspielen";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)Application.Current.FindResource("FensterStil");

        var ebon = K.Stamm.EBonEinstellungen();
        // An empty or blank stored server address falls back to a fixed default, while a missing
        // access key becomes an empty field.
        _server = Dialog.Feld(string.IsNullOrWhiteSpace(ebon.Server) ? "https://bon.example" : ebon.Server);
        _schluessel = Dialog.Feld(ebon.Zugangsschluessel ?? "");
        _quelleOnline = new RadioButton { Content = "Aus der Online-Sicherung", FontSize = 17, GroupName = "quelle", Margin = new Thickness(0, 4, 0, 4) };
        _quelleDatei = new RadioButton { Content = "Von USB-Stick oder aus einer Datei (.ksv oder .db)", FontSize = 17, GroupName = "quelle", Margin = new Thickness(0, 4, 0, 4) };

        _online = new StackPanel();
        _datei = new StackPanel();

        _liste = new ListBox { FontSize = 16, Height = 200, Margin = new Thickness(0, 4, 0, 8) };
        _dateiFeld = Dialog.Feld("");
        _kennwort = new PasswordBox { FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 4, 0, 8) };
        _meldung = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 4, 0, 8) };

        System.Windows.Automation.AutomationProperties.SetName(_server, "Adresse des Dalvorio-Servers");
        System.Windows.Automation.AutomationProperties.SetName(_schluessel, "Zugangsschlüssel der Kasse");
        System.Windows.Automation.AutomationProperties.SetName(_kennwort, "Sicherungskennwort");
        System.Windows.Automation.AutomationProperties.SetName(_dateiFeld, "Sicherungsdatei");
        System.Windows.Automation.AutomationProperties.SetName(_liste, "Online-Sicherungen");

        var hinweis = new TextBlock
        {
            Text = "Die Daten dieser Kasse werden durch die Sicherung ersetzt. Ihre jetzigen Daten gehen dabei nicht verloren: "
                 + "Dalvorio legt sie vorher in einem eigenen Ordner ab. Danach startet Dalvorio neu.",
            TextWrapping = TextWrapping.Wrap, FontSize = 15, Margin = new Thickness(0, 0, 0, 12),
            FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("Schlecht"),
        };

        _online.Children.Add(new Label { Content = "Adresse des Dalvorio-Servers", FontSize = 14 });
        _online.Children.Add(_server);
        _online.Children.Add(new Label { Content = "Zugangsschlüssel der Kasse (beginnt mit EB-)", FontSize = 14 });
        _online.Children.Add(_schluessel);
        // The handler awaits `Abrufen`, so the message line shows progress while the list is
        // fetched.
        var abrufen = Dialog.Taste("Sicherungen abrufen", async (_, _) => await Abrufen());
        abrufen.MinHeight = 44;
        _online.Children.Add(abrufen);
        _online.Children.Add(_liste);

        _datei.Children.Add(new Label { Content = "Sicherungsdatei", FontSize = 14 });
        var zeile = new Grid();
        zeile.ColumnDefinitions.Add(new ColumnDefinition());
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var waehlen = Dialog.Taste("Datei auswählen …", (_, _) => DateiWaehlen());
        waehlen.MinHeight = 44; waehlen.Padding = new Thickness(16, 0, 16, 0);
        waehlen.Margin = new Thickness(0, 4, 0, 8);
        Grid.SetColumn(waehlen, 2);
        zeile.Children.Add(_dateiFeld);
        zeile.Children.Add(waehlen);
        _datei.Children.Add(zeile);

        var panel = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        panel.Children.Add(Dialog.Titel("Datensicherung zurückspielen", 22));
        panel.Children.Add(hinweis);
        panel.Children.Add(_quelleOnline);
        panel.Children.Add(_quelleDatei);
        panel.Children.Add(_online);
        panel.Children.Add(_datei);
        panel.Children.Add(new Label { Content = "Sicherungskennwort (nicht nötig für .db-Dateien)", FontSize = 14 });
        panel.Children.Add(_kennwort);
        panel.Children.Add(_meldung);
        var leiste = new Knopfleiste();
        leiste.Add(Dialog.Taste("Prüfen und zurückspielen", async (_, _) => await Zurueckspielen(), true, 18));
        leiste.Add(Dialog.Taste("Abbrechen", (_, _) => Close(), false, 18));
        panel.Children.Add(leiste.Raster);
        Content = panel;

        // These handlers are attached before either button is checked below, so the initial
        // selection already updates the panels.
        _quelleOnline.Checked += (_, _) => Umschalten();
        _quelleDatei.Checked += (_, _) => Umschalten();
        // Ohne Zugangsschlüssel ist die Online-Sicherung gar nicht erst möglich; ein USB-Stick
        // steckt in der Kasse vielleicht schon drin – dann dort anfangen.
        if (string.IsNullOrWhiteSpace(ebon.Zugangsschluessel) && SicherungAusserHaus.StickOrdner() is not null)
            _quelleDatei.IsChecked = true;
        else
            _quelleOnline.IsChecked = true;
        Umschalten();
    }

    /// <summary>
    /// Shows the panel of the checked source and collapses the other. It also clears any old
    /// message, so text from one source does not linger after switching.
    /// </summary>
    private void Umschalten()
    {
        _online.Visibility = _quelleOnline.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        _datei.Visibility = _quelleDatei.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        _meldung.Text = "";
    }

    /// <summary>
    /// Error text uses the `Schlecht` brush and normal text uses `Text`; both come from the
    /// resource lookup, which throws if a key is missing.
    /// </summary>
    private void Melden(string text, bool fehler = false)
    {
        _meldung.Text = text;
        _meldung.Foreground = (System.Windows.Media.Brush)FindResource(fehler ? "Schlecht" : "Text");
    }

    /// <summary>
    /// Empties the list first, so a failed fetch never leaves entries from an earlier server or
    /// key. Only `SicherungFehler` is turned into a message here; other exceptions are not caught
    /// by this method.
    /// </summary>
    private async System.Threading.Tasks.Task Abrufen()
    {
        Melden("Sicherungen werden abgerufen …");
        _liste.Items.Clear();
        try
        {
            var eintraege = await new OnlineSicherung(null).Liste(_server.Text, _schluessel.Text);
            foreach (var e in eintraege) _liste.Items.Add(new Eintrag(e));
            // Index 0 is what the message below calls the newest backup, so this depends on the
            // order in which `Liste` returns the entries.
            if (eintraege.Count > 0) _liste.SelectedIndex = 0;
            // An empty result is shown in the error colour because nothing can be restored from
            // it.
            Melden(eintraege.Count == 0 ? "Auf dem Server liegt für diese Kasse noch keine Sicherung." :
                $"{eintraege.Count} Sicherungen gefunden. Die neueste ist ausgewählt.", eintraege.Count == 0);
        }
        catch (SicherungFehler e) { Melden(e.Message, true); }
    }

    /// <summary>
    /// The start folder is chosen in this order: a detected USB stick, then the `Sicherung` folder
    /// under the data folder if it exists, else the dialog's own default. The path field changes
    /// only when the user confirms a file.
    /// </summary>
    private void DateiWaehlen()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Sicherung auswählen",
            Filter = "Dalvorio-Sicherung (*.ksv;*.db)|*.ksv;*.db|Alle Dateien (*.*)|*.*",
        };
        var stick = SicherungAusserHaus.StickOrdner();
        if (stick is not null) dialog.InitialDirectory = stick;
        else if (Directory.Exists(Path.Combine(KassenKontext.Datenordner, "Sicherung")))
            dialog.InitialDirectory = Path.Combine(KassenKontext.Datenordner, "Sicherung");
        if (dialog.ShowDialog(this) == true) _dateiFeld.Text = dialog.FileName;
    }

    /// <summary>
    /// The whole window is disabled while this runs, so neither button can start a second run. Any
    /// `SicherungFehler`, I/O or access error ends the run with its message shown, and the
    /// `finally` block re-enables the window and deletes the work folder on every path, including
    /// when the user declines.
    /// </summary>
    private async System.Threading.Tasks.Task Zurueckspielen()
    {
        var arbeit = Path.Combine(KassenKontext.Datenordner, "wiederherstellung-tmp");
        string ksv, db;
        var kennwort = _kennwort.Password;
        IsEnabled = false;
        try
        {
            Directory.CreateDirectory(arbeit);
            db = Path.Combine(arbeit, "sicherung.db");
            // Deleting a leftover `sicherung.db` from an earlier attempt ensures that the check
            // below only ever sees the file produced in this run.
            if (File.Exists(db)) File.Delete(db);

            // 1) Die Sicherungsdatei holen und entschlüsseln.
            if (_quelleOnline.IsChecked == true)
            {
                // With no selected list entry, for example before fetching, the run stops with an
                // instruction instead of downloading.
                if (_liste.SelectedItem is not Eintrag eintrag)
                    throw new SicherungFehler("Bitte zuerst „Sicherungen abrufen“ drücken und eine Sicherung auswählen.");
                Melden("Sicherung wird heruntergeladen …");
                // The server-supplied name is passed through `ImArbeitsordner` before it is used
                // as a download target path.
                ksv = ImArbeitsordner(arbeit, eintrag.E.Name);
                await new OnlineSicherung(null).Herunterladen(_server.Text, _schluessel.Text, eintrag.E.Name, ksv);
            }
            else
            {
                var datei = _dateiFeld.Text.Trim();
                if (datei.Length == 0 || !File.Exists(datei))
                    throw new SicherungFehler("Bitte eine Sicherungsdatei auswählen.");
                ksv = datei;
            }
            // The extension decides the path, whether the file came from the server or from disk.
            // A `.db` file is copied as-is and needs no password, while anything else is decrypted
            // and requires one.
            if (ksv.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(ksv, db, true);
            }
            else
            {
                if (kennwort.Length == 0) throw new SicherungFehler("Bitte das Sicherungskennwort eingeben.");
                Melden("Sicherung wird entschlüsselt und geprüft …");
                // Decryption runs on a worker thread so the window stays responsive during long
                // files.
                await System.Threading.Tasks.Task.Run(() => SicherungsDatei.Entschluesseln(ksv, db, kennwort));
            }

            // 2) Die Sicherung prüfen und vor dem Zurückspielen nachfragen.
            var inhalt = await System.Threading.Tasks.Task.Run(() => Wiederherstellung.Pruefen(db));
            // The warning appears only when all three hold: the backup names a register, this
            // register already has operators, and the serial numbers differ. A fresh install
            // without operators, or a backup with an empty register field, never warns.
            var andereKasse = inhalt.Kasse.Length > 0 && K.Stamm.Bediener().Count > 0 && inhalt.Kasse != K.Seriennummer;
            var frage = "Die Sicherung ist in Ordnung:\n\n"
                + $"• Stand: {(inhalt.LetzterEintrag is { } stand ? stand.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " Uhr" : "unbekannt")}\n"
                + $"• {inhalt.Bons} Bons, {inhalt.JournalEintraege} Journaleinträge\n"
                + $"• Kasse: {inhalt.Kasse}\n\n"
                + (andereKasse ? "Achtung: Diese Sicherung stammt von einer anderen Kasse als dieser.\n\n" : "")
                + "Jetzt zurückspielen? Dalvorio startet dafür neu. Ihre jetzigen Daten werden vorher in einem eigenen Ordner aufbewahrt.";
            // Any answer other than Yes ends the run before `Vormerken`, so nothing in the data
            // folder has been changed.
            if (MessageBox.Show(this, frage, "Sicherung prüfen", MessageBoxButton.YesNo,
                    andereKasse ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Melden("Abgebrochen. Es wurde nichts verändert.");
                return;
            }

            // 3) Vormerken. Eingesetzt wird die Sicherung beim Neustart.
            Wiederherstellung.Vormerken(KassenKontext.Datenordner, KassenKontext.DatenbankDatei, db);
            // The password is stored only if it has at least 10 characters, and only after the
            // backup has been checked.
            if (kennwort.Length >= 10)
            {
                try { SicherungAusserHaus.KennwortSpeichern(kennwort); }
                catch (Exception e) when (e is IOException or ArgumentException) { /* nicht weiter schlimm: die Prüfung ist durch */ }
            }
            MessageBox.Show(this, "Die Sicherung ist vorgemerkt. Dalvorio startet jetzt neu und setzt sie ein.",
                "Sicherung vorgemerkt", MessageBoxButton.OK, MessageBoxImage.Information);
            // The restart is what actually applies the scheduled backup.
            Neustart.Ausfuehren();
        }
        catch (Exception e) when (e is SicherungFehler or IOException or UnauthorizedAccessException)
        {
            Melden(e.Message, true);
        }
        finally
        {
            IsEnabled = true;
            try { if (Directory.Exists(arbeit)) Directory.Delete(arbeit, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Builds the full path of a server-supplied name inside the work folder. The name is rejected
    /// if it resolves outside that folder or to the folder itself. For example, `..\x.ksv` leaves
    /// `arbeit` and an empty name yields `basis` itself; both throw. The trailing separator on
    /// `basis` keeps a sibling folder such as `wiederherstellung-tmp2` from passing the prefix
    /// test.
    /// </summary>
    private static string ImArbeitsordner(string arbeit, string name)
    {
        var basis = Path.TrimEndingDirectorySeparator(Path.GetFullPath(arbeit)) + Path.DirectorySeparatorChar;
        var ziel = Path.GetFullPath(Path.Combine(basis, name));
        if (!ziel.StartsWith(basis, StringComparison.OrdinalIgnoreCase) || ziel.Length == basis.Length)
            throw new SicherungFehler("Der Server hat einen ungültigen Namen für die Sicherung geliefert.");
        return ziel;
    }

    private sealed record Eintrag(OnlineSicherungEintrag E)
    {
        /// <summary>
        /// Provides the list text. For example, a `Groesse` of 5,242,880 bytes is shown as `(5.0
        /// MB)` next to the local time.
        /// </summary>
        public override string ToString() =>
            $"{E.Zeit.LocalDateTime:dd.MM.yyyy  HH:mm} Uhr    ({E.Groesse / 1024.0 / 1024.0:0.0} MB)";
    }
}

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Datensicherung außer Haus: USB-Stick und Online-Sicherung
/// einstellen, Sicherungskennwort setzen, jederzeit sichern, aus einer Sicherung zurückspielen.
/// </summary>
internal sealed class SicherungFenster : Window
{
    private static KassenKontext K => KassenKontext.Aktuell;

    private readonly PasswordBox _kennwort1 = new() { FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 4, 0, 8) };
    private readonly PasswordBox _kennwort2 = new() { FontSize = 20, MinHeight = 44, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _kennwortStand;
    private readonly CheckBox _usb;
    private readonly TextBox _stick;
    private readonly TextBlock _stickStand;
    private readonly CheckBox _online;
    private readonly TextBlock _onlineStand;
    private readonly TextBox _warnen;
    private readonly TextBox _behalten;
    private readonly TextBlock _meldung;

    public SicherungFenster()
    {
        _kennwortStand = Text("", 14);
        _usb = new CheckBox { Content = "Nach jedem Tagesabschluss auf USB-Stick sichern", FontSize = 17, Margin = new Thickness(0, 4, 0, 8) };
        _stick = Dialog.Feld("", 18);
        _stickStand = Text("", 14);
        _online = new CheckBox { Content = "Nach jedem Tagesabschluss online sichern (Dalvorio-Server, verschlüsselt)", FontSize = 17, Margin = new Thickness(0, 4, 0, 8) };
        _onlineStand = Text("", 14);
        _warnen = Dialog.Feld("", 18);
        _behalten = Dialog.Feld("", 18);
        _meldung = Text("");

        Title = "Dalvorio – Datensicherung außer Haus";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Style = (Style)Application.Current.FindResource("FensterStil");

        AutomationProperties.SetName(_kennwort1, "Sicherungskennwort");
        AutomationProperties.SetName(_kennwort2, "Sicherungskennwort wiederholen");
        AutomationProperties.SetName(_stick, "USB-Stick (Laufwerk oder Ordner)");
        AutomationProperties.SetName(_warnen, "Warnen nach Tagen");
        AutomationProperties.SetName(_behalten, "Sicherungen auf dem Stick behalten");

        var e = SicherungAusserHaus.Einstellungen;
        _usb.IsChecked = e.UsbAktiv;
        _online.IsChecked = e.OnlineAktiv;
        _stick.Text = e.UsbOrdner ?? "";
        _warnen.Text = e.WarnenNachTagen.ToString();
        _behalten.Text = e.UsbBehalten.ToString();

        var rumpf = new StackPanel { Margin = new Thickness(24, 16, 24, 20) };
        rumpf.Children.Add(Dialog.Titel("Datensicherung außer Haus", 22));
        rumpf.Children.Add(Text("Nach jedem Tagesabschluss sichert Dalvorio Ihre Kassendaten automatisch auf einen USB-Stick und/oder online. Die Sicherung wird vorher mit Ihrem Sicherungskennwort verschlüsselt. Niemand außer Ihnen kann sie öffnen – auch nicht Ihr Dalvorio-Anbieter. Online-Sicherungen werden zehn Jahre aufbewahrt (GoBD)."));

        rumpf.Children.Add(Abschnitt("1. Sicherungskennwort"));
        rumpf.Children.Add(_kennwortStand);
        var zweispaltig = new Grid();
        zweispaltig.ColumnDefinitions.Add(new ColumnDefinition());
        zweispaltig.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        zweispaltig.ColumnDefinitions.Add(new ColumnDefinition());
        var s1 = new StackPanel();
        s1.Children.Add(new Label { Content = "Kennwort (mindestens 10 Zeichen)", FontSize = 14 });
        s1.Children.Add(_kennwort1);
        var s2 = new StackPanel();
        s2.Children.Add(new Label { Content = "Kennwort wiederholen", FontSize = 14 });
        s2.Children.Add(_kennwort2);
        Grid.SetColumn(s2, 2);
        zweispaltig.Children.Add(s1);
        zweispaltig.Children.Add(s2);
        rumpf.Children.Add(zweispaltig);
        var warnung = Text("Wichtig: Bitte schreiben Sie das Kennwort auf und bewahren Sie es sicher auf (nicht an der Kasse). Ohne Kennwort lässt sich keine Sicherung mehr öffnen, und niemand kann es wiederherstellen.", 14);
        warnung.Foreground = (Brush)FindResource("Schlecht");
        warnung.FontWeight = FontWeights.SemiBold;
        rumpf.Children.Add(warnung);

        rumpf.Children.Add(Abschnitt("2. USB-Stick"));
        rumpf.Children.Add(_usb);
        rumpf.Children.Add(new Label { Content = "USB-Stick (Laufwerk, z. B. E:\\)", FontSize = 14 });
        var stickZeile = new Grid();
        stickZeile.ColumnDefinitions.Add(new ColumnDefinition());
        stickZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        stickZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var waehlen = Dialog.Taste("Stick auswählen …", (_, _) => StickWaehlen(), false, 16);
        waehlen.MinHeight = 48;
        waehlen.Margin = new Thickness(0, 4, 0, 8);
        waehlen.Padding = new Thickness(16, 0, 16, 0);
        Grid.SetColumn(waehlen, 2);
        stickZeile.Children.Add(_stick);
        stickZeile.Children.Add(waehlen);
        rumpf.Children.Add(stickZeile);
        rumpf.Children.Add(_stickStand);
        rumpf.Children.Add(Text("Tipp: Richten Sie zwei Sticks ein und wechseln Sie sie wöchentlich. Einer liegt immer zu Hause.", 14));

        rumpf.Children.Add(Abschnitt("3. Online-Sicherung"));
        rumpf.Children.Add(_online);
        rumpf.Children.Add(_onlineStand);

        var erweitert = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        erweitert.ColumnDefinitions.Add(new ColumnDefinition());
        erweitert.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        erweitert.ColumnDefinitions.Add(new ColumnDefinition());
        var s3 = new StackPanel();
        s3.Children.Add(new Label { Content = "Rot warnen, wenn so viele Tage nicht gesichert wurde", FontSize = 14 });
        s3.Children.Add(_warnen);
        var s4 = new StackPanel();
        s4.Children.Add(new Label { Content = "Sicherungen auf dem Stick behalten", FontSize = 14 });
        s4.Children.Add(_behalten);
        Grid.SetColumn(s4, 2);
        erweitert.Children.Add(s3);
        erweitert.Children.Add(s4);
        rumpf.Children.Add(erweitert);

        rumpf.Children.Add(_meldung);

        var knoepfe = new Knopfleiste();
        knoepfe.Add(Dialog.Taste("Speichern", (_, _) => Speichern(), true, 18));
        knoepfe.Add(Dialog.Taste("Jetzt sichern", async (_, _) => await JetztSichern(), false, 18));
        knoepfe.Add(Dialog.Taste("Zurückspielen …", (_, _) => new WiederherstellenFenster { Owner = this }.ShowDialog(), false, 18));
        knoepfe.Add(Dialog.Taste("Schließen", (_, _) => Close(), false, 18));
        rumpf.Children.Add(knoepfe.Raster);

        Content = new ScrollViewer { Content = rumpf, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = SystemParameters.WorkArea.Height - 40 };

        StandZeigen();
        // Re-renders the status whenever the backup state changes elsewhere. The handler is
        // removed in Closed, because the static event would otherwise keep this window alive and
        // keep updating it after closing.
        SicherungAusserHaus.Geaendert += StandZeigen;
        Closed += (_, _) => SicherungAusserHaus.Geaendert -= StandZeigen;
    }

    private void StandZeigen()
    {
        var status = SicherungAusserHaus.Status;
        var jetzt = DateTimeOffset.Now;

        _kennwortStand.Text = SicherungAusserHaus.KennwortDa
            ? "✓  Ein Sicherungskennwort ist auf dieser Kasse hinterlegt. Felder nur ausfüllen, wenn Sie es ändern möchten (ältere Sicherungen brauchen dann weiter das alte Kennwort)."
            : "Noch kein Sicherungskennwort hinterlegt. Bitte jetzt festlegen.";
        _kennwortStand.Foreground = (Brush)FindResource(SicherungAusserHaus.KennwortDa ? "Gut" : "Schlecht");

        var stick = SicherungAusserHaus.StickOrdner();
        _stickStand.Text = (stick is null ? "Kein eingerichteter Sicherungs-Stick gefunden." : "✓  Sicherungs-Stick gefunden: " + stick) +
                           "\nLetzte Sicherung auf Stick: " + Zeit(status.LetzteUsb, jetzt) +
                           (status.UsbFehler is { } uf ? "\n" + uf : "");
        // Shown in the normal colour when USB backup is off, or when a stick is found and no
        // backup is pending. Otherwise it is red, so a missing stick or a pending backup only
        // counts as bad while USB is enabled.
        _stickStand.Foreground = (Brush)FindResource(_usb.IsChecked != true || stick is not null && status.UsbAusstehendSeit is null ? "Text" : "Schlecht");

        var ebon = K.Stamm.EBonEinstellungen();
        bool zugang = !string.IsNullOrWhiteSpace(ebon.Zugangsschluessel);
        _onlineStand.Text = (zugang
                ? $"Die Online-Sicherung nutzt den Kassenzugang aus Programm → E-Bon ({ebon.Server})."
                : "Für die Online-Sicherung fehlt noch der Zugangsschlüssel. Bitte unter Programm → E-Bon eintragen (er gilt für alle Dalvorio-Dienste).")
            + "\nLetzte Online-Sicherung: " + Zeit(status.LetzteOnline, jetzt) +
              (status.OnlineAusstehendSeit is not null && _online.IsChecked == true ? " – eine Sicherung wartet noch auf die Übertragung." : "") +
              (status.OnlineFehler is { } of ? "\n" + of : "");
        // Red only when online backup is enabled and either the access key is missing or the last
        // attempt reported an error.
        _onlineStand.Foreground = (Brush)FindResource(_online.IsChecked == true && (!zugang || status.OnlineFehler is not null) ? "Schlecht" : "Text");
    }

    private static string Zeit(DateTimeOffset? z, DateTimeOffset jetzt) =>
        z is null ? "noch nie" : $"{z.Value.LocalDateTime:dd.MM.yyyy HH:mm} Uhr ({Kasse.Core.Sicherung.SicherungsRegeln.Alter(z, jetzt)})";

    private void StickWaehlen()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "USB-Stick für die Datensicherung auswählen" };
        string? laufwerk = SicherungAusserHaus.Laufwerke().FirstOrDefault(l => new System.IO.DriveInfo(l).DriveType == System.IO.DriveType.Removable);
        if (laufwerk is not null) dialog.InitialDirectory = laufwerk;
        if (dialog.ShowDialog(this) == true) _stick.Text = dialog.FolderName;
    }

    /// <summary>
    /// Validates and saves the settings. It returns false and shows the message in _meldung when
    /// any of the listed exception types is thrown. JetztSichern relies on this return value to
    /// skip the backup.
    /// </summary>
    private bool Speichern()
    {
        _meldung.Text = "";
        try
        {
            var neu = SicherungAusserHaus.Einstellungen with
            {
                UsbAktiv = _usb.IsChecked == true,
                OnlineAktiv = _online.IsChecked == true,
                WarnenNachTagen = Hilfen.ZahlLesen(_warnen.Text, "Warnen nach Tagen"),
                UsbBehalten = Hilfen.ZahlLesen(_behalten.Text, "Sicherungen auf dem Stick behalten"),
            };
            // Checks the new settings first, so that an invalid value aborts before a stick is set
            // up or a password is stored.
            neu.Pruefen();

            // Typing in either box counts as a password change. Both boxes empty means the stored
            // password stays as it is.
            bool neuesKennwort = _kennwort1.Password.Length > 0 || _kennwort2.Password.Length > 0;
            if (neuesKennwort)
            {
                string? fehler = Kasse.Core.Sicherung.SicherungsDatei.KennwortPruefen(_kennwort1.Password, _kennwort2.Password);
                if (fehler is not null) throw new ArgumentException(fehler);
            }
            // An off-site backup needs a password, either a new one or one already stored. Without
            // it, an enabled backup could not be encrypted.
            if (neu.AusserHaus && !neuesKennwort && !SicherungAusserHaus.KennwortDa)
                throw new ArgumentException("Bitte zuerst ein Sicherungskennwort festlegen (mindestens 10 Zeichen, zweimal eingeben).");
            if (neu.OnlineAktiv && string.IsNullOrWhiteSpace(K.Stamm.EBonEinstellungen().Zugangsschluessel))
                throw new ArgumentException("Für die Online-Sicherung fehlt der Zugangsschlüssel. Bitte zuerst unter Programm → E-Bon eintragen. Sie erhalten ihn von Ihrem Dalvorio-Anbieter.");

            if (neu.UsbAktiv)
            {
                // A typed or chosen folder is prepared as the backup stick and replaced by the
                // folder that Einrichten returns. With the box empty, an already set-up stick that
                // is plugged in is used. Otherwise saving fails.
                if (_stick.Text.Trim().Length > 0)
                    neu = neu with { UsbOrdner = Kasse.Core.Sicherung.UsbSicherung.Einrichten(_stick.Text, K.Seriennummer, DateTimeOffset.Now) };
                else if (SicherungAusserHaus.StickOrdner() is { } gefunden)
                    neu = neu with { UsbOrdner = gefunden };
                else throw new ArgumentException("Bitte den USB-Stick einstecken und mit „Stick auswählen …“ wählen.");
                // Writes the folder that was actually set up back into the box, so the display
                // matches what gets stored.
                _stick.Text = neu.UsbOrdner;
            }

            // The password is stored only after every check and the stick setup have passed. The
            // boxes are cleared only when it has been stored, so a failed save keeps the input.
            if (neuesKennwort)
            {
                SicherungAusserHaus.KennwortSpeichern(_kennwort1.Password);
                _kennwort1.Clear();
                _kennwort2.Clear();
            }

            // The old settings are read before they are overwritten, so that a save which changed
            // only the password can be recognised.
            var AlteEinst = SicherungAusserHaus.Einstellungen;
            K.Stamm.SicherungEinstellungenSpeichern(neu, K.Angemeldet);

            // When only the password changed, the settings themselves are equal, and this extra
            // confirmation is shown.
            if (AlteEinst == neu && neuesKennwort)
                Rueckmeldung.Zeigen(this, true);
            StandZeigen();
            return true;
        }
        catch (Exception AbbruchFehler) when (AbbruchFehler is ArgumentException or InvalidOperationException or Kasse.Core.Sicherung.SicherungFehler or IOException or UnauthorizedAccessException)
        {
            _meldung.Text = AbbruchFehler.Message;
            _meldung.Foreground = (Brush)FindResource("Schlecht");
            return false;
        }
    }

    /// <summary>
    /// Saves the form first, so the backup runs with exactly what is shown. It stops if saving
    /// failed.
    /// </summary>
    private async Task JetztSichern()
    {
        if (!Speichern()) return;
        _meldung.Text = "Datensicherung läuft …";
        _meldung.Foreground = (Brush)FindResource("Text");
        // Disables the whole window while the backup runs, to prevent a second start or changes
        // mid-backup. The finally block always re-enables it and refreshes the status, even after
        // an exception.
        IsEnabled = false;
        try
        {
            var e = await SicherungAusserHaus.Sichern(true);
            _meldung.Text = SicherungAusserHaus.Zusammenfassung(e);
            // Green only when neither the USB part nor the online part reported an error.
            _meldung.Foreground = (Brush)FindResource(e.UsbFehler is null && e.OnlineFehler is null ? "Gut" : "Schlecht");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Kasse.Core.Sicherung.SicherungFehler or ArgumentException or InvalidOperationException)
        {
            _meldung.Text = "Die Datensicherung hat leider nicht geklappt: " + ex.Message; _meldung.Foreground = (Brush)FindResource("Schlecht");
        }
        finally { IsEnabled = true; StandZeigen(); }
    }

    private static TextBlock Text(string t, double rumpf = 15) => new()
    {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        FontSize = rumpf,
        Margin = new Thickness(0, 2, 0, 8),
    };

    private static TextBlock Abschnitt(string t) => new()
    {
        Text = t,
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 4),
    };
}

/// <summary>Gleich breite Spalten für die Knöpfe, mit Abstand dazwischen.</summary>
internal sealed class Knopfleiste
{
    private int _n;
    public Grid Raster { get; } = new() { Margin = new Thickness(0, 12, 0, 0) };
    public void Add(UIElement e)
    {
        if (_n > 0) Raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        Raster.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(e, Raster.ColumnDefinitions.Count - 1);
        Raster.Children.Add(e);
        _n++;
    }
}

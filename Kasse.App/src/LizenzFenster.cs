/*
 * Shows the license state from K.Lizenz and offers online activation with a key and register name,
 * plus an online recheck. The constructor builds the controls, wires both buttons through Online
 * and calls Anzeigen once. Online calls Anzeigen again after success, so the status text and
 * button states follow the new license state. All license access goes through
 * KassenKontext.Aktuell.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Kasse.Core.Lizenz;

namespace Kasse.App;

/// <summary>
/// Die Lizenz einsehen, aktivieren und online prüfen — der Weg aus einem gesperrten Verkauf.
/// </summary>
public sealed class LizenzFenster : Window
{
    /// <summary>
    /// Reads KassenKontext.Aktuell again on every use rather than holding a copy.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;
    private readonly TextBlock _status;
    private readonly TextBox _schluessel;
    private readonly TextBox _name;
    private readonly Button _aktivieren, _pruefen;

    /// <summary>Die Lizenz einsehen, aktivieren und prüfen.</summary>
    public LizenzFenster()
    {
        _status = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        _schluessel = new TextBox { FontSize = 18, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 0, 0, 8) };
        _name = new TextBox { FontSize = 16, Margin = new Thickness(0, 0, 0, 12) };
        _aktivieren = new Button { Content = "Online aktivieren", MinWidth = 180, Height = 44, Margin = new Thickness(0, 0, 12, 0) };
        _pruefen = new Button { Content = "Jetzt online prüfen", MinWidth = 180, Height = 44 };

        Title = "Lizenz";
        Width = 560; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("FensterStil");
        _aktivieren.Style = (Style)Application.Current.FindResource("HauptTaste");

        // The register name defaults to the Windows computer name and can be edited before
        // activating.
        _name.Text = Environment.MachineName;
        var rumpf = new StackPanel { Margin = new Thickness(20) };
        rumpf.Children.Add(_status);
        rumpf.Children.Add(new Label { Content = "Lizenzschlüssel (KSV-XXXXX-XXXXX-XXXXX-XXXXX)" });
        rumpf.Children.Add(_schluessel);
        rumpf.Children.Add(new Label { Content = "Name dieser Kasse (z. B. Kasse 1 Laden)" });
        rumpf.Children.Add(_name);
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal };
        knoepfe.Children.Add(_aktivieren);
        knoepfe.Children.Add(_pruefen);
        rumpf.Children.Add(knoepfe);
        rumpf.Children.Add(new TextBlock
        {
            Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0),
            Text = $"Geräte-Kennung: {K.Lizenz.GeraeteId}\n" +
                   $"Für die Aktivierung braucht die Kasse einmal Internet. Danach läuft sie auch offline weiter; "
                   + $"sie prüft die Lizenz still im Hintergrund und muss nur alle {LizenzRegeln.Karenz.TotalDays:0} Tage "
                   + "einmal online gewesen sein. Abschluss, Export und Büro funktionieren immer.",
        });
        Content = rumpf;

        _aktivieren.Click += async (_, _) =>
        {
            // Rejects a blank key locally, so no request is sent and the error shows through the
            // same Hilfen.Fehler path.
            if (string.IsNullOrWhiteSpace(_schluessel.Text))
            {
                Hilfen.Fehler(this, new ArgumentException("Bitte den Lizenzschlüssel eingeben."));
                return;
            }
            await Online(() => K.Lizenz.Aktivieren(_schluessel.Text, _name.Text), "Die Kasse ist aktiviert.", "LizenzAktiviert");
        };
        // Runs the recheck through Online with its own success text and event name.
        _pruefen.Click += async (_, _) => await Online(() => K.Lizenz.JetztPruefen(), "Die Lizenz wurde online bestätigt.", "LizenzGeprueft");
        Anzeigen();
    }

    private void Anzeigen()
    {
        var zustand = K.Lizenz.Zustand();
        // The first line is always the state message. Key, last check in local time, expiry date
        // (or unlimited) and variant are added only when a license exists.
        _status.Text = zustand.Meldung
                       + (zustand.Lizenz is null ? ""
                           : $"\nSchlüssel {zustand.Lizenz.Schluessel} · zuletzt geprüft {zustand.Lizenz.GeprueftAm.ToLocalTime():dd.MM.yyyy HH:mm}"
                             + (zustand.Lizenz.GueltigBis is { } bis ? $" · gültig bis {bis:dd.MM.yyyy}" : " · unbefristet")
                             + $"\nVariante: {LizenzVariante.Anzeige(zustand.Lizenz)}");
        // Colours the status with the "Text" resource when selling is allowed and with "Schlecht"
        // otherwise.
        _status.Foreground = (Brush)Application.Current.FindResource(zustand.VerkaufErlaubt ? "Text" : "Schlecht");
        // When the license subsystem is inactive, key entry and activation are switched off.
        // Nothing in this window switches them back on.
        if (!K.Lizenz.Aktiv)
        {
            _aktivieren.IsEnabled = false;
            _schluessel.IsEnabled = false;
        }
        // A recheck needs both an active subsystem and an existing license.
        _pruefen.IsEnabled = K.Lizenz.Aktiv && zustand.Lizenz is not null;
    }

    /// <summary>
    /// The action returns null on success or the server's refusal text. Turning that text into a
    /// LizenzException lets refusals and thrown license errors share one error display. Exceptions
    /// of other types are not caught here.
    /// </summary>
    private async Task Online(Func<Task<string?>> aktion, string erfolg, string ereignis)
    {
        try
        {
            // Der Server antwortet mit seinem Ablehnungstext statt null.
            if (await aktion() is { } ablehnung) throw new LizenzException(ablehnung);
            // Reached only after success, with the event name passed by the caller, before the
            // status refresh and the success message.
            AnkerBestaetigung.Antworten.Bestaetigt(ereignis);
            Anzeigen();
            Hilfen.Auskunft(this, erfolg);
        }
        catch (LizenzException ex)
        {
            Hilfen.Fehler(this, ex);
        }
    }
}

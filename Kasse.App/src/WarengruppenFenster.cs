/*
 * Manages product groups and main groups in one window, with every read and write going through
 * the shared register context. The constructor fills the dropdowns and then calls Laden, which
 * reloads both lists and selects their first entries. Selecting an entry copies its record into
 * the form. The save handlers rebuild a record from the form, store it along with the logged-in
 * user, and call Laden again. The chosen key colour lives in _farbe, which both the colour
 * picker's event and FarbeWaehlen keep current.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Kasse.Core.Stammdaten;
using Kasse.Core.Steuer;

namespace Kasse.App;

/// <summary>Gemeinsame Erweiterungen für Oberflächenelemente.</summary>
internal static class UiErweiterungen
{
    /// <summary>
    /// Runs the setup action on the element and returns that same element, so it can be configured
    /// inside an expression.
    /// </summary>
    public static T Mit<T>(this T element, System.Action<T> einrichten) { einrichten(element); return element; }
}

/// <summary>
/// Warengruppenverwaltung: Warengruppen und Hauptwarengruppen anlegen und bearbeiten. Die Warengruppe bestimmt
/// Steuer, Tastenfarbe, Küchendrucker und Gang.
/// </summary>
public partial class WarengruppenFenster : Window
{
    /// <summary>
    /// This is a property, so every use reads KassenKontext.Aktuell again.
    /// </summary>
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// Entry 0 is the colour a new group starts with.
    /// </summary>
    public static readonly string[] Palette = new[]
    {
        "#E0E0E0", "#FFCDD2", "#F8BBD0", "#E1BEE7", "#D1C4E9", "#C5CAE9", "#BBDEFB", "#B3E5FC",
        "#B2EBF2", "#B2DFDB", "#C8E6C9", "#DCEDC8", "#F0F4C3", "#FFF9C4", "#FFECB3", "#FFE0B2",
    };
    private string _farbe = Palette[0];

    public WarengruppenFenster()
    {
        InitializeComponent();
        // The items follow the order of Waehlbar, so a SelectedIndex maps back to a category
        // through SteuerAusIndex.
        GruppeSteuer.ItemsSource = Waehlbar.Select(SteuerText).ToList();
        var gastro = K.Stamm.GastroEinstellungen();
        // Index 0 means no kitchen ticket and index i means printer i, so SelectedIndex is the
        // stored Kuechendrucker value. A printer that DruckerNr does not return shows an empty
        // name.
        GruppeKueche.ItemsSource = new[] { "kein Küchenbon" }.Concat(Enumerable.Range(1, 4)
            .Select(i => $"{i}: {gastro.DruckerNr(i)?.Name}")).ToList();
        GruppeKueche.SelectedIndex = 0;
        // As with the kitchen list, the index is the stored Gang value, from 0 to 5.
        GruppeGang.ItemsSource = new[] { "ohne Gang", "1: Vorspeise", "2: Hauptgang", "3: Nachspeise", "4. Gang", "5. Gang" };
        GruppeGang.SelectedIndex = 0;
        Farben.Gewaehlt += f => _farbe = f;
        Laden();
    }

    /// <summary>Lesbarer Name eines Steuerschlüssels.</summary>
    public static string SteuerText(Steuerkategorie k) => k switch
    {
        Steuerkategorie.Allgemein => "allgemein (19 %)",
        Steuerkategorie.Ermaessigt => "ermäßigt (7 %, auch Speisen)",
        Steuerkategorie.NullOderNichtSteuerbar => "0 % / nicht steuerbar",
        Steuerkategorie.Steuerfrei => "steuerfrei (z. B. Ausfuhr)",
        Steuerkategorie.DurchschnittssatzA => "Durchschnittssatz § 24 Nr. 3",
        Steuerkategorie.DurchschnittssatzB => "Durchschnittssatz § 24 Nr. 1",
        _ => k.ToString(),
    };

    /// <summary>Was in den Dropdowns steht – nur die Steuersätze, die der Betrieb auch hat.</summary>
    public static IReadOnlyList<Steuerkategorie> Waehlbar => KassenKontext.Aktuell.Steuern.Saetze
        .Select(s => s.Kategorie).Distinct().OrderBy(k => (int)k).ToList();
    /// <summary>
    /// IndexOf gives -1 for a category the business does not offer, and Max turns that into 0, the
    /// first offered rate. Waehlbar is rebuilt on every call.
    /// </summary>
    public static int SteuerIndex(Steuerkategorie k) => Math.Max(0, Waehlbar.ToList().IndexOf(k));
    /// <summary>
    /// Clamp maps -1 (no selection) to the first rate.
    /// </summary>
    public static Steuerkategorie SteuerAusIndex(int i) => Waehlbar[Math.Clamp(i, 0, Waehlbar.Count - 1)];

    private void Laden()
    {
        var haupt = K.Stamm.Hauptwarengruppen();
        HauptListe.ItemsSource = haupt;
        GruppeHaupt.ItemsSource = haupt;
        GruppenListe.ItemsSource = K.Stamm.Warengruppen();
        // Setting the index raises GruppeAuswahl, which fills the form. After a save, the form
        // therefore shows the first group again.
        if (GruppenListe.Items.Count > 0) GruppenListe.SelectedIndex = 0;
        if (HauptListe.Items.Count > 0) HauptListe.SelectedIndex = 0;
    }

    private void FarbeWaehlen(string f) { _farbe = f; Farben.Farbe = f; }

    private void GruppeAuswahl(object sender, SelectionChangedEventArgs e)
    {
        if (GruppenListe.SelectedItem is not Warengruppe g) return;
        GruppeNr.Text = g.Nr.ToString();
        GruppeName.Text = g.Bezeichnung;
        GruppeHaupt.SelectedItem = K.Stamm.Hauptwarengruppen().FirstOrDefault(h => h.Nr == g.HauptwarengruppeNr);
        GruppeSteuer.SelectedIndex = SteuerIndex(g.StandardSteuerkategorie);
        // Clamp keeps out-of-range stored values within the list, for example printer 7 shows as
        // printer 4.
        GruppeKueche.SelectedIndex = Math.Clamp(g.Kuechendrucker, 0, 4);
        GruppeGang.SelectedIndex = Math.Clamp(g.Gang, 0, 5);
        FarbeWaehlen(g.TastenFarbe);
        GruppeInfo.Text = $"{K.Stamm.AnzahlArtikelInGruppe(g.Nr)} Artikel in dieser Warengruppe";
    }

    private void GruppeSpeichern(object sender, RoutedEventArgs e) => Hilfen.Versuchen(this, () =>
    {
        if (GruppeHaupt.SelectedItem is not Hauptwarengruppe haupt)
            throw new System.ArgumentException("Bitte zuerst eine Hauptwarengruppe anlegen und wählen.");
        int nr = Hilfen.ZahlLesen(GruppeNr.Text, "Gruppennummer");
        // An existing group with this number is copied so that fields outside the form keep their
        // values. Saving under another group's number replaces that group.
        var gruppe = (K.Stamm.Warengruppe(nr) ?? new Warengruppe()) with
        {
            Nr = nr,
            Bezeichnung = GruppeName.Text.Trim(),
            HauptwarengruppeNr = haupt.Nr,
            TastenFarbe = _farbe,
            StandardSteuerkategorie = SteuerAusIndex(GruppeSteuer.SelectedIndex),
            Kuechendrucker = Math.Max(0, GruppeKueche.SelectedIndex),
            Gang = Math.Max(0, GruppeGang.SelectedIndex),
        };
        K.Stamm.WarengruppeSpeichern(gruppe, K.Angemeldet);
        Laden();
    });

    private void GruppeNeu(object sender, RoutedEventArgs e)
    {
        // Clearing the selection raises GruppeAuswahl, which returns early because no group is
        // selected.
        GruppenListe.SelectedItem = null;
        // Takes the highest number plus one, and 1 for an empty list. For example, groups 3 and 7
        // give 8.
        int naechste = K.Stamm.Warengruppen().Select(g => g.Nr).DefaultIfEmpty(0).Max() + 1;
        GruppeNr.Text = naechste.ToString();
        GruppeName.Text = "";
        GruppeSteuer.SelectedIndex = 0; GruppeKueche.SelectedIndex = 0; GruppeGang.SelectedIndex = 0;
        GruppeInfo.Text = "";
        FarbeWaehlen(Palette[0]);
        GruppeName.Focus();
    }

    private void HauptAuswahl(object sender, SelectionChangedEventArgs e)
    {
        if (HauptListe.SelectedItem is not Hauptwarengruppe h) return;
        HauptNr.Text = h.Nr.ToString();
        HauptName.Text = h.Bezeichnung;
    }

    private void HauptSpeichern(object sender, RoutedEventArgs e) => Hilfen.Versuchen(this, () =>
    {
        // The record is built only from number and name, so saving an existing number replaces its
        // name.
        K.Stamm.HauptwarengruppeSpeichern(
            new Hauptwarengruppe(Hilfen.ZahlLesen(HauptNr.Text, "Nummer"), HauptName.Text.Trim()), K.Angemeldet);
        Laden();
    });

    private void HauptNeu(object sender, RoutedEventArgs e)
    {
        HauptListe.SelectedItem = null;
        HauptNr.Text = (K.Stamm.Hauptwarengruppen().Select(h => h.Nr).DefaultIfEmpty(0).Max() + 1).ToString();
        HauptName.Text = "";
        HauptName.Focus();
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}

/*
 * Builds modal pick lists for the till so users choose instead of typing numbers. One generic
 * dialog (Liste) shows rows, with an optional live search box, and returns the value behind the
 * chosen row, or null on cancel. Artikel feeds it active master-data articles matching the search
 * text. Kommando first picks a command word, then asks whatever that word needs (page, product
 * group, text, article numbers or a value). It returns the finished command string with a display
 * text, or null as soon as any step is cancelled or left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Kasse.Core.Stammdaten;

namespace Kasse.App;

/// <summary>
/// Auswählen, statt Nummern zusammenzutippen: ein Artikel
/// aus dem Stamm, eine Warengruppe, ein Kommando. Sucht, robust zu lesen und
/// mit Pfeiltasten zu bedienen.
/// </summary>
internal static class TastenAuswahl
{
    private static KassenKontext K => KassenKontext.Aktuell;

    /// <summary>
    /// Pairs the text shown in the list with the object handed back to the caller; ToString makes
    /// the ListBox display Anzeige.
    /// </summary>
    private sealed record Zeile(string Anzeige, object Wert)
    {
        public override string ToString() => Anzeige;
    }

    private static object? Liste(Window besitzer, string titel,
        Func<string, IEnumerable<Zeile>> laden, bool mitSuche)
    {
        var suche = new TextBox { FontSize = 18, Margin = new Thickness(0, 0, 0, 6) };
        var liste = new ListBox { FontSize = 16, Height = 440 };
        // Runs the loader with the current search text on every change and once before showing;
        // ToList evaluates the query once instead of on each ListBox pass.
        void Laden() => liste.ItemsSource = laden(suche.Text).ToList();

        suche.TextChanged += (_, _) => Laden();
        // Down arrow in the search box selects the first row and moves focus into the list, so
        // picking works by keyboard alone.
        suche.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Down && liste.Items.Count > 0)
            {
                liste.SelectedIndex = 0;
                liste.Focus();
            }
        };
        // Assigned after the content is built; the handlers that use it can only fire once the
        // dialog is shown, when it is set.
        Window f = null!;
        liste.MouseDoubleClick += (_, _) => Uebernehmen();

        var ok = new Button { Content = "Übernehmen", IsDefault = true,
            Style = (Style)Application.Current.FindResource("HauptTaste") };
        var abbruch = new Button { Content = "Abbrechen", IsCancel = true };
        void Uebernehmen()
        {
            // Setting DialogResult closes the dialog; with no selection, Enter or double-click
            // leaves it open.
            if (liste.SelectedItem != null) f.DialogResult = true;
        }
        ok.Click += (_, _) => Uebernehmen();
        var knoepfe = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        knoepfe.Children.Add(ok);
        knoepfe.Children.Add(abbruch);

        var inhalt = new StackPanel { Margin = new Thickness(12) };
        if (mitSuche)
        {
            inhalt.Children.Add(new TextBlock { Text = "Suchen (Nummer, Bezeichnung oder Barcode)" });
            inhalt.Children.Add(suche);
        }
        inhalt.Children.Add(liste);
        inhalt.Children.Add(knoepfe);

        f = Dialog.Fenster(besitzer, titel, inhalt, 640);
        f.Loaded += (_, _) => { if (mitSuche) suche.Focus(); else liste.Focus(); };
        Laden();
        // Cancel, Escape or closing makes ShowDialog return false, so the caller gets null.
        return f.ShowDialog() == true ? (liste.SelectedItem as Zeile)?.Wert : null;
    }

    /// <summary>Wählt einen Artikel aus dem Stamm.</summary>
    public static ArtikelStamm? Artikel(Window besitzer) => Liste(besitzer,
        "Artikel wählen",
        text => K.Stamm.Suchen(text).Where(a => a.Aktiv).Take(300)
            .Select(a => new Zeile($"{a.Nummer}   {a.Bezeichnung}   {Hilfen.Euro(a.VkBruttoCent)} €", a)),
        mitSuche: true) as ArtikelStamm;

    /// <summary>
    /// Wählt ein Kommando samt nötigem Wert. Die eingetragenen Suchlisten
    /// (ARTGRP=, ARTBEZ=, ARTNR=) stehen neben den eingebauten.
    /// </summary>
    public static (string befehl, string anzeige)? Kommando(Window besitzer, int maxSeiten)
    {
        // The five special entries carry plain strings that the checks below handle with follow-up
        // questions.
        var eintraege = new List<Zeile>
        {
            new("➜  Sprung auf eine Tasten-Seite (PAD…)", "PAD"),
            new("☰  Suchliste: alle Artikel einer Warengruppe (ARTGRP=…)", "ARTGRP"),
            new("☰  Suchliste: Bezeichnung enthält … (ARTBEZ=…)", "ARTBEZ"),
            new("☰  Suchliste: Artikelnummer enthält … (ARTNR=…)", "ARTNR"),
            new("Σ  Mehrere Artikel mit einem Tastendruck (M:…)", "M"),
        };
        // PAD0 is left out because the PAD entry already reaches page 0.
        eintraege.AddRange(TastenBefehl.Bekannt
            .Where(b => b.Wort != "PAD0")
            .Select(b => new Zeile(b.Beschreibung + "   (" + b.Wort + ")", b.Wort)));

        var wahl = Liste(besitzer, "Kommando wählen",
            _ => eintraege, mitSuche: false) as string;
        if (wahl == null) return null;

        // Sprung: verlangt eine Seite
        if (wahl == "PAD")
        {
            // Anything not a number in 0..maxSeiten aborts; with maxSeiten 5, "7" returns null,
            // "0" gives label "A–Z", "3" gives "Seite 3".
            if (!int.TryParse(Hilfen.Abfragen(besitzer, "Sprung",
                    $"Auf welche Seite soll die Taste springen? (0 = A–Z, bis {maxSeiten})", "1"),
                    out var seite) || seite < 0 || seite > maxSeiten) return null;
            return (TastenBefehl.Sprung(seite), seite == 0 ? "A–Z" : $"Seite {seite}");
        }

        // Suchlisten: erst die Warengruppe wählen, sonst nach Text fragen
        if (wahl == "ARTGRP")
        {
            var gruppe = Liste(besitzer, "Warengruppe wählen",
                _ => K.Stamm.Warengruppen().Select(w => new Zeile($"{w.Nr}  {w.Bezeichnung}", w)),
                mitSuche: false) as Warengruppe;
            // A group with Nr 12 yields "ARTGRP=12"; its name becomes the label.
            return gruppe == null ? null : ($"ARTGRP={gruppe.Nr}", gruppe.Bezeichnung);
        }
        if (wahl is "ARTBEZ" or "ARTNR")
        {
            var text = Hilfen.Abfragen(besitzer, "Suchliste",
                wahl == "ARTBEZ"
                    ? "Welcher Text soll in der Bezeichnung vorkommen?"
                    : "Welcher Text soll in der Artikelnummer vorkommen?", "");
            // The trimmed text is used both in the command and as its label.
            return string.IsNullOrWhiteSpace(text) ? null : ($"{wahl}={text.Trim()}", text.Trim());
        }
        if (wahl == "M")
        {
            var artikel = Hilfen.Abfragen(besitzer, "Mehrere Artikel",
                "Artikelnummern mit Semikolon getrennt, z. B. 100;110;250", "");
            // The label is fixed and does not list the entered numbers.
            return string.IsNullOrWhiteSpace(artikel) ? null : ($"M:{artikel.Trim()}", "Menü");
        }

        // Every remaining choice came from TastenBefehl.Bekannt, so First finds a match.
        var bekannt = TastenBefehl.Bekannt.First(b => b.Wort == wahl);
        // Words ending in ':' need a value; e.g. word "A_B:" with input " 5 " gives command
        // "A_B:5" and label "A B 5".
        if (!wahl.EndsWith(':')) return (wahl, bekannt.Beschreibung);
        var wert = Hilfen.Abfragen(besitzer, "Wert", bekannt.Beschreibung, "");
        return string.IsNullOrWhiteSpace(wert)
            ? null : (wahl + wert.Trim(), wahl.TrimEnd(':').Replace('_', ' ') + " " + wert.Trim());
    }
}

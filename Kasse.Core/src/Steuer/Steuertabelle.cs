/*
 * Keeps tax rates per category, each with a validity period, and returns the one rate that applies
 * at a given performance time. The constructor copies the input and rejects overlapping periods
 * within a category before any lookup can run. Fuer filters by category and date and throws when
 * no rate or more than one rate matches. StandardDeutschland builds a table of four rates that
 * share one start date.
 */
namespace Kasse.Core.Steuer;

/// <summary>
/// Versionierte Steuertabelle: welcher Satz galt an einem Leistungszeitpunkt.
/// </summary>
public sealed class Steuertabelle
{
    private readonly List<Steuersatz> _saetze;

    public Steuertabelle(IEnumerable<Steuersatz> saetze)
    {
        _saetze = saetze.ToList();
        PruefeUeberschneidungen();
    }

    public IReadOnlyList<Steuersatz> Saetze => _saetze;

    public Steuersatz Fuer(Steuerkategorie kategorie, DateTimeOffset leistungszeitpunkt)
    {
        var treffer = _saetze
            .Where(s => s.Kategorie == kategorie && s.GiltAm(leistungszeitpunkt))
            .ToList();

        // Zero matches and several matches both throw, so a caller gets exactly one rate or an
        // exception.
        return treffer.Count switch
        {
            0 => throw new InvalidOperationException(
                $"Für die Steuerkategorie {kategorie} ist zum {leistungszeitpunkt:O} kein Steuersatz " +
                "hinterlegt. Bitte Steuertabelle im Büro prüfen."),
            1 => treffer[0],
            _ => throw new InvalidOperationException(
                $"Mehrdeutige Steuersätze für {kategorie} zum {leistungszeitpunkt:O}."),
        };
    }

    private void PruefeUeberschneidungen()
    {
        foreach (var gruppe in _saetze.GroupBy(s => s.Kategorie))
        {
            var sortiert = gruppe.OrderBy(s => s.GueltigAb).ToList();
            for (int i = 1; i < sortiert.Count; i++)
            {
                var vorher = sortiert[i - 1];
                // Within a category, periods are sorted by start, and a missing end counts as an
                // overlap. So only the latest-starting rate may stay open. An end equal to the
                // next start passes, because the test is strictly greater.
                if (vorher.GueltigBis is null || vorher.GueltigBis > sortiert[i].GueltigAb)
                    throw new ArgumentException(
                        $"Steuersätze der Kategorie {gruppe.Key} überschneiden sich.");
            }
        }
    }

    /// <summary>Standardtabelle Deutschland ab 01.01.2007.</summary>
    public static Steuertabelle StandardDeutschland()
    {
        // Midnight at a fixed one-hour offset, shared by every rate below.
        var seit = new DateTimeOffset(2007, 1, 1, 0, 0, 0, TimeSpan.FromHours(1));
        return new Steuertabelle(new[]
        {
            new Steuersatz(1, Steuerkategorie.Allgemein, 1, 1900, "USt19", seit),
            new Steuersatz(2, Steuerkategorie.Ermaessigt, 2, 700, "USt7", seit),
            new Steuersatz(5, Steuerkategorie.NullOderNichtSteuerbar, 5, 0, "USt0", seit),
            new Steuersatz(6, Steuerkategorie.Steuerfrei, 6, 0, "USt0", seit),
        });
    }
}

using System.Text.Json;

namespace Kasse.Core.Lizenz;

/// <summary>
/// Anzeige der Lizenznummer und der Lizenznehmerzeilen für die Startseite.
/// Reines Core, plattformunabhängig und ohne UI prüfbar.
/// </summary>
public sealed record LizenzAnzeige(string Nummer, IReadOnlyList<string> Lizenznehmer)
{
    /// <summary>
    /// Anzeige nur bei entrichteter Lizenz: Status
    /// <c>Gueltig</c>, <c>PruefungBaldNoetig</c>
    /// oder <c>OfflineZuLange</c> — **und** der Inhaber nennt einen
    /// Lizenznehmer. In allen anderen Zuständen gibt es **keine** Anzeige.
    /// </summary>
    public static LizenzAnzeige? FuerStartseite(LizenzZustand z)
    {
        // Without a verified license there is nothing to show, whatever the status says.
        LizenzInhalt? lizenz = z.Lizenz;
        if (lizenz is null) return null;
        if (z.Status is not (LizenzStatus.Gueltig or LizenzStatus.PruefungBaldNoetig
            or LizenzStatus.OfflineZuLange)) return null;

        // Der Inhaber kann mehrzeilig sein; „|" erlaubt ihn auch einzeilig.
        List<string> namen = lizenz.Inhaber
            .Replace("\r\n", "\n").Split(['\n', '|'])
            .Select(zeile => zeile.Trim()).Where(zeile => zeile.Length > 0).ToList();
        // A holder made only of blanks or separators gives no display, even when the status would
        // allow one.
        return namen.Count > 0 ? new LizenzAnzeige(lizenz.Schluessel, namen) : null;
    }
}

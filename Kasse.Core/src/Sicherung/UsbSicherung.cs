namespace Kasse.Core.Sicherung;

/// <summary>
/// Die Sicherung auf den USB-Stick. Auf dem Stick liegt ein Ordner mit den verschlüsselten
/// Sicherungsdateien und eine Markierungsdatei. Sie sagt, zu welchen Kassen dieser Stick
/// gehört. Ein Stick, der nie für diese Kasse eingerichtet wurde, wird nicht gefunden und
/// deshalb auch nicht beschrieben.
/// </summary>
public static class UsbSicherung
{
    /// <summary>Der Ordnername auf dem Stick (sprechend).</summary>
    public const string OrdnerName = "Dalvorio-Sicherung";
    /// <summary>Die Markierungsdatei: eine Seriennummer je Zeile, mit dem Zeitpunkt der Einrichtung.</summary>
    public const string Markierung = "dalvorio-stick.txt";

    /// <summary>
    /// Richtet <paramref name="laufwerkOderOrdner"/> als Sicherungsstick dieser Kasse ein.
    /// Was der Kaufmann auswählt, kann das Stammverzeichnis des Sticks selbst sein oder
    /// ein Ordner darauf. Heißt die Auswahl nicht schon wie der Sicherungsordner, wird der
    /// Sicherungsordner darin angelegt. Liefert den Sicherungsordner auf dem Stick zurück.
    /// </summary>
    public static string Einrichten(string laufwerkOderOrdner, string seriennummer, DateTimeOffset jetzt)
    {
        if (string.IsNullOrWhiteSpace(laufwerkOderOrdner))
            throw new ArgumentException("Bitte zuerst den USB-Stick auswählen.");
        // GetFullPath resolves relative input, so the drive-root test and the folder-name test
        // work on an absolute path.
        string wahl = Path.GetFullPath(laufwerkOderOrdner.Trim());
        // A drive root always gets the folder created inside it. Any other folder is used as-is
        // only if it already has the folder's name (case-insensitive); otherwise a subfolder is
        // created in it.
        string ordner = IstLaufwerk(wahl) || !Path.GetFileName(wahl.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                .Equals(OrdnerName, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(wahl, OrdnerName)
            : wahl;
        try
        {
            Directory.CreateDirectory(ordner);
            string marke = Path.Combine(ordner, Markierung);
            string[] vorhanden = File.Exists(marke) ? File.ReadAllLines(marke) : [];
            // Registering the same serial again is a no-op, so running Einrichten twice leaves one
            // line per till.
            if (!Seriennummern(vorhanden).Contains(seriennummer))
                File.AppendAllLines(marke,
                    (vorhanden.Length == 0
                        ? new[] { "# Dalvorio-Sicherungsstick. Bitte diese Datei nicht löschen. Je Zeile die Seriennummer einer Kasse." }
                        : Array.Empty<string>())
                    .Append($"{seriennummer}  eingerichtet {jetzt.LocalDateTime:dd.MM.yyyy HH:mm}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SicherungFehler(
                "Auf den Stick kann nicht geschrieben werden (" + ex.Message
                + "). Ist er schreibgeschützt oder voll?");
        }
        return ordner;
    }

    /// <summary>
    /// Sucht den Stick dieser Kasse: zuerst den zuletzt genutzten Ordner, dann den
    /// Sicherungsordner auf jedem der <paramref name="laufwerke"/>. Liefert null, wenn
    /// keiner zu dieser Kasse gehört.
    /// </summary>
    public static string? Finden(string? zuletzt, string seriennummer,
        IEnumerable<string> laufwerke)
    {
        // Checking the last-used folder first skips scanning drives on the usual path. It still
        // has to carry this till's serial.
        if (zuletzt is { Length: > 0 } && Gehoert(zuletzt, seriennummer))
            return zuletzt;
        foreach (string laufwerk in laufwerke)
        {
            string ordner = Path.Combine(laufwerk, OrdnerName);
            if (Gehoert(ordner, seriennummer))
                return ordner;
        }
        return null;
    }

    /// <summary>
    /// Kopiert die fertige Sicherungsdatei auf den Stick: erst unter anderem Namen,
    /// dann wird die Länge geprüft, dann erst umbenannt — ein Stick, der mitten im
    /// Kopieren abgezogen wird, soll nie eine halbe Sicherung hinterlassen. Hält höchstens
    /// <paramref name="behalten"/> Sicherungen (mindestens eine) vor und löscht die älteren.
    /// </summary>
    /// <param name="ksvDatei">Der Pfad der fertigen Datei.</param>
    public static string Kopieren(string ordner, string ksvDatei, int behalten)
    {
        string ziel = Path.Combine(ordner, Path.GetFileName(ksvDatei));
        string tmp = ziel + ".tmp";
        try
        {
            File.Copy(ksvDatei, tmp, overwrite: true);
            // Comparing lengths catches a copy cut short, for example by a stick removed
            // mid-write, before the rename makes it look complete.
            if (new FileInfo(tmp).Length != new FileInfo(ksvDatei).Length)
                throw new IOException("Die Kopie ist unvollständig.");
            File.Move(tmp, ziel, overwrite: true);
            // Old backups are pruned only after the new copy is in place. Newest first by write
            // time, ties by name descending, and at least one file is always kept even if behalten
            // is 0 or negative.
            foreach (string alt in Directory.GetFiles(ordner, SicherungsRegeln.DateiPraefix + "*" + SicherungsDatei.Endung)
                         .OrderByDescending(File.GetLastWriteTimeUtc)
                         .ThenByDescending(f => f)
                         .Skip(Math.Max(1, behalten)))
                File.Delete(alt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Cleanup failure is swallowed so the caller sees the original error; the stick may
            // already be gone.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            throw new SicherungFehler(
                "Die Sicherung konnte nicht auf den Stick geschrieben werden (" + ex.Message
                + "). Ist er voll oder schreibgeschützt?");
        }
        return ziel;
    }

    private static bool Gehoert(string ordner, string seriennummer)
    {
        try
        {
            string marke = Path.Combine(ordner, Markierung);
            return File.Exists(marke) && Seriennummern(File.ReadAllLines(marke)).Contains(seriennummer);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // ArgumentException covers invalid drive or path strings coming from the drive list.
            return false;                                    // Laufwerk nicht mehr erreichbar: nächstes.
        }
    }

    private static HashSet<string> Seriennummern(IEnumerable<string> zeilen)
        => zeilen.Select(z => z.Trim())
                 .Where(z => z.Length > 0 && !z.StartsWith('#'))
                 .Select(z => z.Split(' ', 2)[0])
                 .ToHashSet(StringComparer.Ordinal);

    private static bool IstLaufwerk(string pfad)
    {
        string wurzel = Path.GetPathRoot(pfad) ?? "";
        // True only when the path is its own root, e.g. "E:\" or "E:". A folder such as "E:\x" is
        // not a drive.
        return wurzel.Length > 0
            && string.Equals(wurzel.TrimEnd('\\', '/'), pfad.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
    }
}

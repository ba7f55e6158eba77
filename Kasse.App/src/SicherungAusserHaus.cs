using System.Security.Cryptography;
using System.Windows;
using Kasse.Core.EBon;
using Kasse.Core.Sicherung;

namespace Kasse.App;

/// <summary>Die Sicherung außer Haus: USB-Stick-Kopie und verschlüsselter Online-Versand.</summary>
/// <remarks>
/// <para>
/// Beide Ziele sind nachholbar: ist der Stick nicht da oder kein Netz, bleibt das Ziel in der Datei
/// <c>sicherung-status.json</c> als ausstehend vermerkt – die nächste Sicherung holt alle
/// ausstehenden Ziele nach. Die Online-Variante lädt die vorbereitete <c>.ksv</c>, sie sichert nicht selbst.
/// </para>
/// <para>
/// <b>Kennwort.</b> Die Sicherung außer Haus ist verschlüsselt; das Kennwort liegt hier DPAPI-geschützt
/// im Benutzerkonto.
/// </para>
/// </remarks>
internal static class SicherungAusserHaus
{
    private static readonly object Sperre = new();

    /// <summary>Im Prozess läuft höchstens ein Online-Versand (Hoch- und Hintergrund-Lauf).</summary>
    private static readonly SemaphoreSlim OnlineLaeuft = new(1, 1);

    private static readonly OnlineSicherung Klient = new();

    /// <summary>
    /// The DPAPI entropy must be the same for Protect and Unprotect. If this value changes, every
    /// stored password file becomes unreadable, and KennwortLaden then returns null.
    /// </summary>
    private static readonly byte[] Zusatz = "Dalvorio-Sicherungskennwort-v1"u8.ToArray();

    /// <summary>Die Fenster zeigen den Schutz-Stand neu, wenn hier etwas geschrieben wird.</summary>
    public static event Action? Geaendert;

    private static KassenKontext K => KassenKontext.Aktuell;

    private static string StatusDatei => Path.Combine(KassenKontext.Datenordner, "sicherung-status.json");
    private static string KennwortDatei => Path.Combine(KassenKontext.Datenordner, "sicherung-kennwort.dat");

    public static string VerschluesseltOrdner =>
        Path.Combine(KassenKontext.Datenordner, "Sicherung-verschluesselt");

    public static SicherungEinstellungen Einstellungen => K.Stamm.SicherungEinstellungen();

    public static SicherungsStatus Status
    {
        get
        {
            lock (Sperre)
                return SicherungsStatus.Laden(StatusDatei);
        }
    }

    private static void StatusAendern(Func<SicherungsStatus, SicherungsStatus> aenderung)
    {
        lock (Sperre)
            try
            {
                // Load, change and save happen under one lock, so concurrent changes to different
                // fields are not lost. A failure to save is ignored.
                aenderung(SicherungsStatus.Laden(StatusDatei)).Speichern(StatusDatei);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Der Status ist ein Hinweis, keine Daten – die Kasse hängt hiervon nicht ab.
            }

        // Raised after the lock is released and posted to the UI thread, so handlers never run
        // while holding Sperre. Without an Application nothing is raised.
        Application.Current?.Dispatcher.BeginInvoke(() => Geaendert?.Invoke());
    }

    // ------------------- das Kennwort -------------------

    public static bool KennwortDa => File.Exists(KennwortDatei) && KennwortLaden() is not null;

    public static string? KennwortLaden()
    {
        try
        {
            var blob = File.ReadAllBytes(KennwortDatei);
            // CurrentUser scope: only the same Windows account can decrypt. Another account or a
            // rebuilt profile gets a CryptographicException.
            var klar = ProtectedData.Unprotect(blob, Zusatz, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(klar);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or UnauthorizedAccessException)
        {
            // Nicht mehr lesbar (anderes Konto, Profil neu) – so tun, als gäbe es kein Kennwort.
            return null;
        }
    }

    public static void KennwortSpeichern(string kennwort)
    {
        // The password rules live in SicherungsDatei. A rejected password is never written.
        var fehler = SicherungsDatei.KennwortPruefen(kennwort);
        if (fehler is not null)
            throw new ArgumentException(fehler);

        Directory.CreateDirectory(KassenKontext.Datenordner);
        var geschuetzt = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(kennwort), Zusatz, DataProtectionScope.CurrentUser);
        // This overwrites any earlier password. Files encrypted before keep the password they were
        // made with.
        File.WriteAllBytes(KennwortDatei, geschuetzt);
        K.Journal.Schreiben("SicherungskennwortGeaendert", new { }, K.Angemeldet?.Anzeige);
    }

    // ------------------- das Laufwerk -------------------

    public static IEnumerable<string> Laufwerke()
    {
        var datenLaufwerk = Path.GetPathRoot(KassenKontext.Datenordner);
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Einzeln absichern: das Durchlesen der Laufwerksliste darf nie davon abhängen,
            // dass jedes eingelegte Laufwerk antwortet.
            bool vorhanden;
            try
            {
                // IsReady and DriveType can throw for a drive that stops responding. That drive is
                // skipped, and the rest of the list is still read.
                vorhanden = drive.IsReady && drive.DriveType is DriveType.Removable or DriveType.Fixed;
            }
            catch (IOException)
            {
                continue;
            }

            // The drive holding the data folder is never offered as a backup target.
            if (vorhanden && !string.Equals(drive.RootDirectory.FullName, datenLaufwerk,
                    StringComparison.OrdinalIgnoreCase))
                yield return drive.RootDirectory.FullName;
        }
    }

    /// <summary>Der Sicherungsordner auf dem eingesteckten Stick, wenn einer gefunden wird.</summary>
    public static string? StickOrdner() => UsbSicherung.Finden(Einstellungen.UsbOrdner, K.Seriennummer, Laufwerke());

    // ------------------- das Doppel -------------------

    /// <summary>
    /// Das Ergebnis einer Außer-Haus-Sicherung: die lokale Datei und der Stand der Ziele. Was ein Ziel nicht
    /// reicht (nicht eingesteckt, kein Netz), ist <b>kein</b> Fehler dieses Ergebnisses, sondern ein offenes
    /// Ziel – die nächste Sicherung holt es nach.
    /// </summary>
    public sealed record Ergebnis(string Lokal, string? UsbFehler, string? OnlineFehler, bool OnlineLaeuftNoch);

    /// <summary>
    /// Die lokale Sicherung und, wenn eingerichtet, die verschlüsselte Kopie für die Ziele außer Haus.
    /// Das Verschlüsseln läuft im Hintergrund; auf den Online-Versand wird nur gewartet, wenn
    /// <paramref name="onlineAbwarten"/> gesetzt ist.
    /// </summary>
    public static async Task<Ergebnis> Sichern(bool onlineAbwarten)
    {
        var lokal = K.Sichern();
        var e = Einstellungen;
        if (!e.AusserHaus)
            return new Ergebnis(lokal, null, null, false);

        var kennwort = KennwortLaden();
        // Without a readable password nothing is encrypted and no target is marked pending. Only
        // the active targets report the message.
        if (kennwort is null)
            return new Ergebnis(lokal,
                e.UsbAktiv ? "Kein Sicherungskennwort hinterlegt." : null,
                e.OnlineAktiv ? "Kein Sicherungskennwort hinterlegt." : null,
                false);

        var jetzt = DateTimeOffset.Now;
        Directory.CreateDirectory(VerschluesseltOrdner);
        var ksv = Path.Combine(VerschluesseltOrdner, SicherungsRegeln.Dateiname(K.Seriennummer, jetzt));

        // Encryption runs on the thread pool so the window stays responsive.
        await Task.Run(() => SicherungsDatei.Verschluesseln(lokal, ksv, kennwort, SicherungsDatei.StandardIterationen));

        // Only the newest encrypted file is kept. A file that cannot be deleted (for example,
        // still open) is left for a later run.
        foreach (var f in Directory.GetFiles(VerschluesseltOrdner, "*.ksv").Where(f => f != ksv))
            try
            {
                File.Delete(f);
            }
            catch (IOException)
            {
            }

        StatusAendern(s => s with
        {
            AusstehendeDatei = ksv,
            OnlineAusstehendSeit = e.OnlineAktiv ? s.OnlineAusstehendSeit ?? jetzt : null,
            UsbAusstehendSeit = e.UsbAktiv ? s.UsbAusstehendSeit ?? jetzt : null
        });

        string? usbFehler = null, onlineFehler = null;

        if (e.UsbAktiv)
            usbFehler = UsbNachholen() ? null : Status.UsbFehler ?? "Kein Sicherungs-Stick gefunden.";
        if (e.OnlineAktiv)
        {
            // The upload starts here even when it is not awaited. It then keeps running in the
            // background after Sichern returns.
            var online = OnlineNachholen();
            if (onlineAbwarten)
                onlineFehler = await online ? null
                    : Status.OnlineFehler ?? "Es läuft bereits ein Online-Versand. Die Sicherung bleibt ausstehend und wird nachgeholt.";
        }

        return new Ergebnis(lokal, usbFehler, onlineFehler, e.OnlineAktiv && !onlineAbwarten);
    }

    // ------------------- die Ziele -------------------

    /// <summary>Kopiert die verschlüsselte Datei auf den Sicherungs-Stick, wenn einer eingesteckt ist.</summary>
    public static bool UsbNachholen()
    {
        var e = Einstellungen;
        var s = Status;
        // Nothing pending, or USB turned off, counts as success.
        if (!e.UsbAktiv || s.UsbAusstehendSeit is null)
            return true;

        var datei = s.AusstehendeDatei;
        // The pending file is gone. This returns false without recording an error, and the next
        // Sichern creates a new file.
        if (datei is null || !File.Exists(datei))
            return false;

        var ordner = StickOrdner();
        if (ordner is null)
        {
            // Kein Stick ist kein Fehler: das Ziel bleibt nur ausstehend.
            if (s.UsbFehler is not null)
                StatusAendern(x => x with { UsbFehler = null });
            return false;
        }

        try
        {
            UsbSicherung.Kopieren(ordner, datei, e.UsbBehalten);
            StatusAendern(x => x with
            {
                LetzteUsb = DateTimeOffset.Now,
                UsbFehler = null,
                UsbAusstehendSeit = x.AusstehendeDatei == datei ? null : x.UsbAusstehendSeit
            });
            K.Journal.Schreiben("SicherungUsb",
                new { Datei = Path.GetFileName(datei) }, K.Angemeldet?.Anzeige);
            return true;
        }
        catch (SicherungFehler ex)
        {
            StatusAendern(x => x with { UsbFehler = ex.Message });
            return false;
        }
    }

    /// <summary>Lädt die verschlüsselte Datei zur Online-Sicherung hoch, wenn sie aussteht.</summary>
    public static async Task<bool> OnlineNachholen()
    {
        var e = Einstellungen;
        // A quick check before the semaphore, so that nothing pending returns true without
        // contention.
        if (!e.OnlineAktiv || Status.OnlineAusstehendSeit is null)
            return true;
        // WaitAsync(0) does not wait. While one upload is in flight, a second caller gets false at
        // once and the target simply stays pending.
        if (!await OnlineLaeuft.WaitAsync(0))
            return false;

        try
        {
            // Read the status again inside the semaphore, because a run that just finished may
            // already have cleared the pending flag.
            var s = Status;
            if (s.OnlineAusstehendSeit is null)
                return true;
            var datei = s.AusstehendeDatei;
            // A missing file is recorded as an error, because only a new backup can produce it
            // again.
            if (datei is null || !File.Exists(datei))
            {
                StatusAendern(x => x with
                {
                    OnlineFehler = "Die verschlüsselte Sicherungsdatei fehlt. Bitte „Datensicherung jetzt“ drücken."
                });
                return false;
            }

            var ebon = K.Stamm.EBonEinstellungen();
            try
            {
                // With ConfigureAwait(false) the rest may run off the UI thread. That is why the
                // journal entry below goes through the dispatcher.
                var name = await Klient.Hochladen(ebon.Server, ebon.Zugangsschluessel, datei).ConfigureAwait(false);
                StatusAendern(x => x with
                {
                    LetzteOnline = DateTimeOffset.Now,
                    OnlineFehler = null,
                    OnlineAusstehendSeit = x.AusstehendeDatei == datei ? null : x.OnlineAusstehendSeit
                });
                // The journal is written on the UI thread. Any failure there is swallowed, so the
                // upload still counts as successful.
                _ = Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        K.Journal.Schreiben("SicherungOnline",
                            new { Datei = Path.GetFileName(datei), Server = name });
                    }
                    catch (Exception)
                    {
                    }
                });
                return true;
            }
            catch (SicherungFehler ex)
            {
                StatusAendern(x => x with { OnlineFehler = ex.Message });
                return false;
            }
        }
        finally
        {
            OnlineLaeuft.Release();
        }
    }

    /// <summary>
    /// Still, ohne Rückfrage: holt alle ausstehenden Ziele nach, soweit sie eingerichtet sind.
    /// </summary>
    public static void StillNachholen()
    {
        // Only file-access errors from the stick are ignored here. Other exceptions reach the
        // caller.
        try
        {
            UsbNachholen();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Fire-and-forget. The outcome is recorded only in the status file.
        _ = OnlineNachholen();
    }

    public static string Zusammenfassung(Ergebnis r)
    {
        var e = Einstellungen;
        var text = new System.Text.StringBuilder("Datensicherung auf dieser Kasse gespeichert:\n" + r.Lokal);
        if (e.UsbAktiv)
            text.Append("\n\n" + (r.UsbFehler is null
                ? "✓ Auf den USB-Stick gesichert."
                : "✗ USB-Stick: " + r.UsbFehler));
        if (e.OnlineAktiv)
            text.Append("\n\n" + (r.OnlineLaeuftNoch
                ? "Die Online-Sicherung läuft im Hintergrund. Sie können normal weiterarbeiten."
                : r.OnlineFehler is null
                    ? "✓ Online gesichert (verschlüsselt)."
                    : "✗ Online-Sicherung: " + r.OnlineFehler));
        if (!e.AusserHaus)
            text.Append("\n\nTipp: Richten Sie unter Programm → Datensicherung außer Haus einen USB-Stick oder die Online-Sicherung ein.");
        return text.ToString();
    }
}

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Kasse.Core;
using Kasse.Core.Update;

namespace Kasse.App;

/// <summary>
/// Update-Suche beim Online-Server (Adresse und Zugangsschlüssel aus den E-Bon-Einstellungen):
/// <c>GET /api/update?version=x</c> antwortet 200 mit {version, adresse} oder 204, wenn nichts Neueres da ist.
/// </summary>
internal static class Aktualisierung
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Das zuletzt gefundene neuere Update oder null.</summary>
    public static UpdateInfo? Verfuegbar { get; private set; }

    /// <summary>Eine neuere Version oder null (keine, abgeschaltet, nicht eingerichtet oder Netzfehler).</summary>
    public static async Task<UpdateInfo?> SuchenAsync()
    {
        if (Environment.GetEnvironmentVariable("KASSOVA_UPDATE_AUS") == "1") return null;
        var e = KassenKontext.Aktuell.Stamm.EBonEinstellungen();
        var frage = (e.Server ?? "").Trim().TrimEnd('/') + "/api/update?version=" + Uri.EscapeDataString(SoftwareInfo.Version);
        if (string.IsNullOrWhiteSpace(e.Zugangsschluessel) || !HttpsAdresse(frage)) return null;
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, frage);
            anfrage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", e.Zugangsschluessel.Trim());
            using var antwort = await Http.SendAsync(anfrage);
            if (antwort.StatusCode != HttpStatusCode.OK) return null;
            var info = await antwort.Content.ReadFromJsonAsync<UpdateInfo>(JsonSerializerOptions.Web);
            // Nur eine echte neuere Version mit https-Download wird angeboten.
            if (info is null || !HttpsAdresse(info.Adresse) || !Version.TryParse(info.Version, out var neu)
                || !Version.TryParse(SoftwareInfo.Version, out var hat) || neu <= hat) return null;
            return Verfuegbar = info;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                       or JsonException or NotSupportedException) { return null; }
    }

    /// <summary>Fragt, ob jetzt aktualisiert wird; bei Ja erst sichern, dann den Download öffnen.</summary>
    public static bool Anbieten(Window besitzer, UpdateInfo info, Func<string> sichern)
    {
        if (MessageBox.Show(besitzer,
                $"Version {info.Version} ist verfügbar (installiert: {SoftwareInfo.Version}).\n\n" +
                "Jetzt aktualisieren? Vorher wird eine Datensicherung angelegt, dann öffnet sich der Download.",
                "Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
        try
        {
            sichern();
            Process.Start(new ProcessStartInfo(info.Adresse) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
                                       or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(besitzer, ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private static bool HttpsAdresse(string? s)
        => Uri.TryCreate(s, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;
}

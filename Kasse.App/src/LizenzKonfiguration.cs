using System.Net.Http;
using Kasse.Core.Lizenz;
using Microsoft.Win32;

namespace Kasse.App;

/// <summary>
/// Wo der Lizenzserver steht und wie sich dieses Gerät ihm gegenüber ausweist.
/// </summary>
internal static class LizenzKonfiguration
{
    /// <summary>Adresse des Lizenzservers.</summary>
    public const string ServerAdresse = "https://lizenz.example/";

    /// <summary>Öffentlicher Schlüssel, mit dem Lizenzen an dieser Kasse geprüft werden.</summary>
    public const string OeffentlicherSchluessel = "";

    /// <summary>
    /// One shared client for the whole process; each Klient() call wraps this same instance.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ServerAdresse),
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>Der Klient für Aktivierung und Prüfung.</summary>
    public static LizenzKlient Klient() => new(Http);

    /// <summary>
    /// Die stabile Kennung dieses PC — gehasht, also ohne die Kennung selbst preiszugeben. Sie nimmt
    /// die Windows-eigene Kennung der Installation, ersatzweise den Rechnernamen.
    /// </summary>
    public static string GeraeteId()
    {
        string maschine;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value falls back to the computer name.
            maschine = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                   or UnauthorizedAccessException or IOException)
        {
            // Without registry access the computer name is used, so the id only stays stable as
            // long as that name does.
            maschine = Environment.MachineName;
        }
        // The fixed prefix sets this app's hash apart from others hashing the same machine id; 24
        // hex characters keep the first 12 bytes of the hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("Dalvorio|" + maschine))).Substring(0, 24);
    }
}

using System.Security.Cryptography;

namespace Kasse.Core.Stammdaten;

/// <summary>
/// Hashen und Prüfen der Anmelde-PIN.
///
/// Die PIN wird nie im Klartext gespeichert, sondern als
/// PBKDF2-SHA256 mit 100 000 Durchläufen und eigenem Salt.
/// </summary>
public static class Pin
{
    private const int Iterationen = 100_000;

    /// <summary>
    /// PIN zum Speichern hashen. Formatiert: <c>pbkdf2-sha256$100000$salt$hash</c>
    /// </summary>
    public static string Hashen(string pin)
    {
        PruefeFormat(pin);

        // A fresh 16-byte salt per call makes equal PINs hash differently.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterationen,
            HashAlgorithmName.SHA256, 32);

        return $"pbkdf2-sha256${Iterationen}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Pruefen(string pin, string gespeichert)
    {
        // An empty stored hash means no PIN is set, so no entry can match.
        if (string.IsNullOrEmpty(gespeichert)) return false;

        // Expected parts: prefix, iterations, salt, hash; any other layout fails instead of
        // throwing.
        var teile = gespeichert.Split('$');
        if (teile.Length != 4 || teile[0] != "pbkdf2-sha256") return false;

        // Iteration count and salt are read from the stored value, so hashes made with another
        // count still verify.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(teile[2]),
            int.Parse(teile[1]), HashAlgorithmName.SHA256, 32);

        // The constant-time comparison keeps the time taken from depending on how many leading
        // bytes match.
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(teile[3]));
    }

    public static void PruefeFormat(string pin)
    {
        if (pin.Length < 4 || pin.Length > 8 || !pin.All(char.IsAsciiDigit))
            throw new ArgumentException("Die PIN muss aus 4 bis 8 Ziffern bestehen.");
    }
}

using System.Security.Cryptography;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Das wenige Krypto-Handwerk der Anmeldung.</summary>
public static class ExternalCrypto
{
    /// <summary>Base64 ohne Pad, im Sinn von RFC 7515.</summary>
    public static string Base64Url(ReadOnlySpan<byte> data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Das Gegenstück zu <see cref="Base64Url"/>: ergänzt die fehlende Füllung und dekodiert.</summary>
    public static byte[] FromBase64Url(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 10 gets 2 "=", length 12 gets none. A length leaving
        // a remainder of 1 still fails in FromBase64String.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    public static string Random(int bytes = 32) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// This is the PKCE S256 challenge: SHA-256 over the ASCII bytes of the verifier, Base64url
    /// without padding.
    /// </summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Vergleich in fester Zeit.</summary>
    public static bool Same(string a, string b) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}

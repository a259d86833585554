using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Signatur der Stream-Adressen. Die Signatur bindet allein den
/// Inhaltsschluessel im Pfad.
/// </summary>
public static partial class MultiStreamToken
{
    /// <summary>
    /// The HMAC is hex-encoded and cut to 32 characters (16 bytes), then lowercased, because Format
    /// accepts only lowercase hex.
    /// </summary>
    private static string Mac(string secret, string mediaKey)
        => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("stream|" + mediaKey)))[..32].ToLowerInvariant();

    /// <summary>Form für den Host.</summary>
    public static string Build(string secret, string mediaKey) => mediaKey + "." + Mac(secret, mediaKey);

    /// <summary>Der Inhaltsschluessel bei gueltiger Signatur, sonst null.</summary>
    public static string? Check(string secret, string token)
    {
        var match = Format().Match(token);
        if (!match.Success) { return null; }
        // After the regex both sides are 32 ASCII bytes. FixedTimeEquals compares them in time
        // that does not depend on where they differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Mac(secret, match.Groups[1].Value)),
            Encoding.ASCII.GetBytes(match.Groups[2].Value))
            ? match.Groups[1].Value : null;
    }

    /// <summary>Prüft die Form einer Eintrags-Id.</summary>
    public static bool ValidItemId(string id) => ItemId().IsMatch(id);

    /// <summary>Den Inhaltsschluessel aus einem abgelegten Weg; es zaehlt der Dateiname.</summary>
    public static string? MediaKeyOf(string strm)
    {
        // Only the last '/' segment counts, and only its form is checked, not the signature.
        var name = strm.Trim().Split('/')[^1];
        var match = Format().Match(name);
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex("^([0-9a-f]{32})\\.([0-9a-f]{32})$", RegexOptions.CultureInvariant)]
    private static partial Regex Format();

    [GeneratedRegex("^[A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant)]
    private static partial Regex ItemId();

    /// <summary>Eine schlichte Bytebereich-Angabe (nur der erste Bereich), sonst nichts.</summary>
    public static bool ValidRange(string range) => Range().IsMatch(range);

    /// <summary>
    /// This accepts "bytes=0-", "bytes=100-199" and "bytes=-500", but not lists such as
    /// "bytes=0-1,5-9". Eighteen digits always fit in a long.
    /// </summary>
    [GeneratedRegex("^bytes=(\\d{1,18}-\\d{0,18}|-\\d{1,18})$", RegexOptions.CultureInvariant)]
    private static partial Regex Range();
}

/*
 * Creates random signup keys and finds them again by the SHA-256 of their normalized form, so
 * SignupData.Keys needs only the hashes. Peek just looks for a usable key, while Consume also
 * counts a use. That count lasts only if the caller saves the data afterwards.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Schlüssel aus Großbuchstaben und Ziffern, ohne die leicht verwechselbaren
/// Zeichen I, O, 0 und 1.
/// </summary>
public static class SignupKeys
{
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <remarks>25 Stellen aus 32 Zeichen sind 125 Bit.</remarks>
    public static string Create()
    {
        var chars = new char[25];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        // This gives five groups of five joined by dashes, 29 characters in all.
        return string.Join('-', Enumerable.Range(0, 5).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>Leerraum am Rand weg, Großschreibung.</summary>
    public static string Normalize(string? key) =>
        (key ?? string.Empty).Trim().ToUpperInvariant();

    public static string Hash(string normalized) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));

    /// <summary>
    /// A MaxUses of 0 means unlimited, and a null Expires never runs out. A key whose Uses equals
    /// MaxUses is spent.
    /// </summary>
    public static bool Usable(SignupKey key, DateTime now) =>
        key.Active && (key.Expires == null || key.Expires > now) && (key.MaxUses == 0 || key.Uses < key.MaxUses);

    public static SignupKey? Peek(SignupData data, string key, DateTime now)
    {
        var normalized = Normalize(key);
        if (normalized.Length == 0) return null;
        // Inner dashes survive Normalize, so a key matches only when typed with them.
        var wanted = Hash(normalized);
        return data.Keys.FirstOrDefault(k => k.Hash == wanted && Usable(k, now));
    }

    public static SignupKey? Consume(SignupData data, string key, DateTime now)
    {
        var normalized = Normalize(key);
        if (normalized.Length == 0) return null;
        var wanted = Encoding.ASCII.GetBytes(Hash(normalized));
        // Unlike Peek, this takes the first hash match even if it is unusable, and then rejects
        // it.
        var match = data.Keys.FirstOrDefault(k => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(k.Hash), wanted));
        if (match == null || !Usable(match, now)) return null;
        match.Uses++;
        return match;
    }
}

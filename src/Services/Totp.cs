/*
 * Implements time-based one-time passwords. A random 20-byte secret is handed out as base32
 * through NewSecret and Uri, and FromBase32 decodes it again for checking. Step maps a time to a
 * 30-second counter, Code turns the key and counter into six digits, and Match tries the counters
 * around now. Match refuses any counter at or below the last one accepted, so the caller must
 * store the step it returns.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
///     RFC 6238/4226 TOTP, 30s, 6 digits, SHA1: the secret as base32, the codes compatible with
///     Aegis, Authy and friends. Codes of lastStep don't count again.
/// </summary>
public static class Totp
{
    public const int Period = 30;
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string NewSecret() => Base32(RandomNumberGenerator.GetBytes(20));

    public static string Base32(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Older bits shift out of the int unchecked, and only the low bits read by the mask
            // matter. Example: byte 0xFF gives index 31 ('7') and leaves 3 bits, which are padded
            // below to 28 ('4'), giving "74".
            buffer = (buffer << 8) | b;
            bits += 8;
            for (; bits >= 5; bits -= 5)
            {
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
            }
        }

        if (bits > 0)
        {
            sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        }

        return sb.ToString();
    }

    public static byte[] FromBase32(string text)
    {
        var result = new System.Collections.Generic.List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant().Where(c => c != '=' && c != ' '))
        {
            var value = Alphabet.IndexOf(c, StringComparison.Ordinal);
            if (value < 0)
            {
                throw new FormatException("Kein Base32");
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            // Fewer than 8 leftover bits are dropped, so "74" decodes back to the single byte
            // 0xFF.
            if (bits >= 8)
            {
                result.Add((byte)((buffer >> (bits - 8)) & 255));
                bits -= 8;
            }
        }

        return [.. result];
    }

    public static string Code(byte[] key, long step)
    {
        // The counter goes into the HMAC as an 8-byte big-endian value.
        var bytes = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        var hash = HMACSHA1.HashData(key, bytes);
        // The offset is 0 to 15, so offset + 3 stays inside the 20-byte SHA1 hash. Masking with
        // 127 keeps the 31-bit number positive.
        var offset = hash[^1] & 15;
        var binary = ((hash[offset] & 127) << 24) | (hash[offset + 1] << 16) |
                     (hash[offset + 2] << 8) | hash[offset + 3];
        // For example, 1234 is padded to "001234".
        return (binary % 1000000).ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// now is read as UTC, so Unix second 59 gives step 1. A Local DateTime in a zone with a
    /// non-zero offset makes the DateTimeOffset constructor throw.
    /// </summary>
    public static long Step(DateTime now) => new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeSeconds() / Period;

    /// <summary>
    ///     The used step if the code is valid and newer than lastStep. One step in each direction
    ///     as clock tolerance.
    /// </summary>
    public static long? Match(string secret, string code, DateTime now, long lastStep)
    {
        if (code == null || code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            return null;
        }

        byte[] key;
        try
        {
            key = FromBase32(secret);
        }
        catch (FormatException)
        {
            return null;
        }

        var current = Step(now);
        for (var step = current - 1; step <= current + 1; step++)
        {
            // Skipping steps up to lastStep stops a code that was already used at that step or an
            // earlier one from being accepted again.
            if (step <= lastStep)
            {
                continue;
            }

            if (CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Code(key, step)),
                    Encoding.ASCII.GetBytes(code)))
            {
                return step;
            }
        }

        return null;
    }

    public static string Uri(string issuer, string account, string secret) =>
        $"otpauth://totp/{System.Uri.EscapeDataString(issuer)}:{System.Uri.EscapeDataString(account)}"
        + $"?secret={secret}&issuer={System.Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits=6&period={Period}";
}

/*
 * Creates, stores and checks single use recovery codes. Create hands out plain codes of the form
 * xxxx-xxxx, Hash turns each into a salted record for storage, and Find checks an entered code
 * against those records. Hash and Find both go through Normalize, so case and separators don't
 * matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
///     Single use recovery codes, stored salted as sha256(salt+code), compared at constant time.
/// </summary>
public static class RecoveryCodes
{
    /// <summary>
    /// 31 characters: the lower case letters and the digits, without i, l, o, 0 and 1.
    /// </summary>
    private const string Letters = "abcdefghjkmnpqrstuvwxyz23456789";

    /// <summary>
    /// Null gives an empty string, and "ABCD-efgh" gives "abcdefgh".
    /// </summary>
    public static string Normalize(string code) =>
        new((code ?? string.Empty).ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>
    /// A count of 0 gives an empty list, and a negative count makes Enumerable.Range throw.
    /// </summary>
    public static List<string> Create(int count) => [.. Enumerable.Range(0, count).Select(_ =>
    {
        var chars = Enumerable.Range(0, 8)
            .Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray();
        return new string(chars, 0, 4) + "-" + new string(chars, 4, 4);
    })];

    public static string Hash(string code)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // The record is base64(salt):base64(sha256(salt + normalized code)), so two hashes of one
        // code differ.
        return Convert.ToBase64String(salt) + ":"
            + Convert.ToBase64String(SHA256.HashData(salt.Concat(Encoding.UTF8.GetBytes(Normalize(code))).ToArray()));
    }

    /// <summary>
    ///     The position of the matching code, or -1.
    /// </summary>
    public static int Find(IReadOnlyList<string> hashes, string code)
    {
        var normalized = Normalize(code);
        // Every created code normalizes to eight characters, so shorter or longer input never
        // matches.
        if (normalized.Length != 8)
        {
            return -1;
        }

        for (var i = 0; i < hashes.Count; i++)
        {
            var parts = hashes[i].Split(':');
            if (parts.Length != 2)
            {
                continue;
            }

            try
            {
                var candidate = SHA256.HashData(
                    Convert.FromBase64String(parts[0])
                    .Concat(Encoding.UTF8.GetBytes(normalized)).ToArray());
                if (CryptographicOperations.FixedTimeEquals(candidate, Convert.FromBase64String(parts[1])))
                {
                    return i;
                }
            }
            catch (FormatException)
            {
                // broken record
            }
        }

        return -1;
    }
}

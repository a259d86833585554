using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Signed stream tokens: a media key, a dot and a truncated HMAC-SHA256
    /// over that key.
    /// </summary>
    public static partial class MultiStreamToken
    {
        /// <summary>
        /// HMAC over "stream|" plus the key, hex-encoded and cut to the first 32 hex digits (128
        /// bits), lowercased to match the token format.
        /// </summary>
        private static string Mac(string secret, string mediaKey)
            => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("stream|" + mediaKey)))[..32].ToLowerInvariant();

        /// <summary>The media key and its proof.</summary>
        public static string Build(string secret, string mediaKey)
            => mediaKey + "." + Mac(secret, mediaKey);

        /// <summary>The media key when the token is genuine.</summary>
        public static string Check(string secret, string token)
        {
            var m = Format().Match(token);
            if (!m.Success) return null;
            // Format only accepts lowercase hex, so a token with uppercase digits is rejected
            // rather than compared.
            var given = Encoding.ASCII.GetBytes(Mac(secret, m.Groups[1].Value));
            // Fixed-time comparison of equal-length proofs, so the check time does not reveal how
            // many leading digits match.
            return CryptographicOperations.FixedTimeEquals(given, Encoding.ASCII.GetBytes(m.Groups[2].Value))
                ? m.Groups[1].Value : null;
        }

        /// <summary>A token's shape: 32 hex digits of key, a dot, 32 hex digits of proof.</summary>
        [GeneratedRegex("^([0-9a-f]{32})\\.([0-9a-f]{32})$", RegexOptions.CultureInvariant)]
        private static partial Regex Format();

        /// <summary>An item id: 1 to 64 ASCII letters and digits.</summary>
        [GeneratedRegex("^[A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant)]
        private static partial Regex ItemId();

        /// <summary>Whether the id has the expected shape.</summary>
        public static bool ValidItemId(string id) => ItemId().IsMatch(id);

        /// <summary>The media key from the last path segment of a stream link, when that segment is a token.</summary>
        public static string MediaKeyOf(string strm)
        {
            // Only the last segment after the final slash is examined; a link with no slash is
            // taken whole.
            var name = strm.Trim().Split('/')[^1];
            var m = Format().Match(name);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>A single byte range: start-end, start- or -suffix.</summary>
        [GeneratedRegex("^bytes=(\\d{1,18}-\\d{0,18}|-\\d{1,18})$", RegexOptions.CultureInvariant)]
        private static partial Regex Range();

        /// <summary>True when the range header has that shape.</summary>
        public static bool ValidRange(string range) => Range().IsMatch(range);
    }
}

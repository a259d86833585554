/*
 * Checks the signup challenge either locally, with a signed arithmetic question, or by posting the
 * solved token to the remote verify endpoint named by SignupData.CaptchaProvider. The local token
 * carries a nonce, an expiry and an HMAC of the answer. Checking recomputes that HMAC from the
 * user's guess, so the answer itself is never stored. The HMAC key is created once and saved
 * through SignupStore. Accepted nonces stay in a static in-memory dictionary until they expire.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public class CaptchaTestInput
{
    public string? Provider { get; set; }
    public bool Official { get; set; }
    public string? Secret { get; set; }
    public string? Token { get; set; }
    public string? Answer { get; set; }
}

/// <summary>
/// Prüfung der Anmeldeabfrage, eingebaut oder bei einem Anbieter.
/// </summary>
public static class SignupCaptcha
{
    /// <summary>Einmal erzeugt und in den Anmeldedaten gespeichert.</summary>
    public static string SigningKey(IApplicationPaths paths)
    {
        var value = SignupStore.Read(paths).SigningKey;
        return value.Length > 0
            ? value
            : SignupStore.Update(paths, d =>
            {
                // This is checked again inside Update because another caller may have stored a key
                // between the read above and the lock. The 32 random bytes become 64 hex
                // characters.
                if (d.SigningKey.Length == 0) d.SigningKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                return d.SigningKey;
            });
    }

    /// <summary>Nur das Ergebnis, ohne Grund.</summary>
    public static async Task<bool> CheckAsync(IApplicationPaths paths, SignupData d, string? captchaToken, string? answer,
        DateTime now, ILogger logger, CancellationToken token)
    {
        var (ok, _) = await VerifyAsync(paths, d, captchaToken, answer, now, logger, token).ConfigureAwait(false);
        return ok;
    }

    /// <summary>
    /// One client is shared by all provider calls. A request that runs past ten seconds throws
    /// TaskCanceledException, which VerifyAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static string Explain(string code) => code switch
    {
        "invalid-input-secret" or "missing-input-secret" or "invalid-secret" => "Der geheime Schlüssel ist falsch.",
        "invalid-input-response" or "missing-input-response" => "Die Antwort passt nicht zu diesem Schlüsselpaar.",
        "timeout-or-duplicate" => "Die Antwort war abgelaufen oder wurde schon benutzt.",
        _ => "Der Anbieter meldet: " + code,
    };

    /// <summary>Sonst meldet "Schlüssel falsch" nichts, was sich beheben ließe.</summary>
    public static async Task<(bool ok, string? Reason)> VerifyAsync(IApplicationPaths paths, SignupData d,
        string? captchaToken, string? answer, DateTime now, ILogger logger, CancellationToken token)
    {
        if (d.CaptchaProvider == "builtin")
        {
            // The built-in path ignores the remote secret and endpoint. Verify treats a null token
            // or answer as empty and rejects it.
            return Verify(SigningKey(paths), captchaToken!, answer!, now)
                ? (true, null)
                : (false, "Die Antwort war falsch oder abgelaufen.");
        }
        if (string.IsNullOrEmpty(captchaToken)) return (false, "Die Abfrage wurde nicht gelöst.");
        var endpoint = d.CaptchaProvider switch
        {
            "turnstile" => "https://challenges.cloudflare.com/turnstile/v0/siteverify",
            "recaptcha" => "https://www.google.com/recaptcha/api/siteverify",
            _ => "https://api.hcaptcha.com/siteverify"
        };
        try
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["secret"] = d.CaptchaSecret,
                ["response"] = captchaToken!,
            });
            using var response = await Http.PostAsync(endpoint, content, token).ConfigureAwait(false);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
            // Only a JSON true counts as success. A missing property or any other value falls
            // through to the error codes.
            if (document.RootElement.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.True) return (true, null);
            var codes = document.RootElement.TryGetProperty("error-codes", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(c => Explain(c.GetString() ?? ""))
                : Array.Empty<string>();
            // Without an error-codes array the reason is an empty string, not null.
            return (false, string.Join(" ", codes));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Cancellation through the caller's token also arrives here as TaskCanceledException
            // and is reported as unreachable.
            logger.LogWarning(e, "Better-Jellyfin: CAPTCHA konnte nicht geprüft werden");
            return (false, "Der Anbieter ist vom Server aus nicht erreichbar.");
        }
    }

    public static (string Question, string Token) Issue(string secret, DateTime now)
    {
        // Upper bounds are exclusive, so a is 2 to 19 and b is 2 to 9. With a = 7 and b = 5 the
        // question is "7 + 5" and the signed payload ends in "|12".
        var a = RandomNumberGenerator.GetInt32(2, 20);
        var b = RandomNumberGenerator.GetInt32(2, 10);
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        var expires = now.Add(Lifetime).Ticks;
        var answer = a + b;
        return ($"{a} + {b}", $"{nonce}.{expires}.{Sign(secret, $"{nonce}|{expires}|{answer}")}");
    }

    public static bool Verify(string secret, string token, string answer, DateTime now)
    {
        var parts = (token ?? string.Empty).Split('.');
        // The expiry must be a valid tick count, after now and no further ahead than Lifetime. A
        // token therefore cannot claim a longer life than Issue gives.
        if (parts.Length != 3 || !long.TryParse(parts[1], out var expires) || expires < 0 || expires > DateTime.MaxValue.Ticks ||
            new DateTime(expires, DateTimeKind.Utc) <= now || new DateTime(expires, DateTimeKind.Utc) > now.Add(Lifetime) ||
            !int.TryParse((answer ?? string.Empty).Trim(), out var guess)) return false;
        // Expired nonces are removed on each call, so Used holds only nonces whose expiry has not
        // passed.
        foreach (var old in Used.Where(u => u.Value <= now).ToList()) Used.TryRemove(old.Key, out _);
        var expected = Encoding.ASCII.GetBytes(Sign(secret, $"{parts[0]}|{parts[1]}|{guess}"));
        // TryAdd runs before the comparison, so the nonce is recorded even when the guess is
        // wrong. The same token then cannot pass a second time.
        return Used.TryAdd(parts[0], new DateTime(expires, DateTimeKind.Utc)) &&
               CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[2]));
    }

    private static string Sign(string secret, string payload) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload)));

    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private static readonly ConcurrentDictionary<string, DateTime> Used = new();
}

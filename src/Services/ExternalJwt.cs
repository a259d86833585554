/*
 * Checks a compact signed ID token against a JSON Web Key Set and returns null when it passes, or
 * a German reason text for the first check that fails. The token is split into header, payload and
 * signature. The header's alg must be on the allow list, and some key in the set must verify the
 * signature. After that come the issuer, audience and azp, the time claims within the skew, the
 * nonce and sub. The payload out value is set as soon as it decodes, so it can hold data even when
 * a later check rejects the token.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Einlesen und Prüfen eines Ausweises — ohne eine externe Bibliothek.
/// </summary>
/// <remarks>
/// SHA-256, RSA und EC kommen aus der Laufzeitumgebung.
/// </remarks>
public static class ExternalJwt
{
    /// <summary>Was wir zulassen. „alg&#58;none“ gehört nicht dazu.</summary>
    private static readonly string[] Algorithms = ["RS256", "RS384", "RS512", "PS256", "PS384", "PS512", "ES256", "ES384", "ES512"];

    /// <summary>
    /// Two minutes, or 120 seconds, of clock tolerance applied to exp, nbf and iat. With exp 1000,
    /// a time of 1120 still passes and a time of 1121 fails.
    /// </summary>
    public static readonly TimeSpan Skew = TimeSpan.FromMinutes(2);

    /// <summary><see langword="null"/>, wenn der Ausweis gilt, sonst seine <b>Absage</b> als Text.</summary>
    public static string? Validate(string token, JsonElement jwks, string issuer, string clientId, string? nonce, DateTime now, out JsonElement payload)
    {
        payload = default;
        // A token must have exactly three dot-separated segments, so a five-segment encrypted
        // token is turned away here.
        string[] parts = token.Split('.');
        if (parts.Length != 3 || token.Length > 65536)
        {
            return "Das ID-Token hat kein gültiges Format.";
        }

        JsonElement header;

        try
        {
            // FromBase64Url adds the padding back, so a bad character raises FormatException and
            // malformed JSON raises JsonException. The catch below turns both into one reason.
            header = JsonSerializer.Deserialize<JsonElement>(ExternalCrypto.FromBase64Url(parts[0]));
            payload = JsonSerializer.Deserialize<JsonElement>(ExternalCrypto.FromBase64Url(parts[1]));
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return "Das ID-Token ist nicht lesbar.";
        }

        if (header.ValueKind != JsonValueKind.Object || payload.ValueKind != JsonValueKind.Object)
        {
            return "Das ID-Token ist nicht lesbar.";
        }

        // A missing or non-string alg becomes empty, fails the allow list and is reported as
        // "keins".
        string alg = header.TryGetProperty("alg", out JsonElement a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : string.Empty;
        if (!Algorithms.Contains(alg))
        {
            return "Das ID-Token nutzt ein nicht erlaubtes Signaturverfahren (" + (alg.Length == 0 ? "keins" : alg) + ").";
        }

        // With no kid in the header, every key in the set is a candidate in Verify.
        string? kid = header.TryGetProperty("kid", out JsonElement k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        byte[] signature;
        try
        {
            signature = ExternalCrypto.FromBase64Url(parts[2]);
        }
        catch (FormatException)
        {
            return "Die Signatur des ID-Tokens ist nicht lesbar.";
        }

        // The signature covers the ASCII bytes of the first two segments exactly as received, not
        // a re-encoding of the parsed JSON.
        byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (!Verify(alg, kid, signed, signature, jwks))
        {
            return "Die Signatur des ID-Tokens stimmt nicht.";
        }

        if (!payload.TryGetProperty("iss", out JsonElement iss) || iss.ValueKind != JsonValueKind.String || !string.Equals(iss.GetString(), issuer, StringComparison.Ordinal))
        {
            return "Das ID-Token stammt von einem anderen Aussteller.";
        }

        // Values takes aud either as a single string or as an array, reading at most 500 entries.
        List<string> audiences = ExternalClaims.Values(payload, "aud");
        if (!audiences.Contains(clientId, StringComparer.Ordinal))
        {
            return "Das ID-Token ist für eine andere Anwendung bestimmt.";
        }

        // Bei mehreren Zielgruppen muss ein vorhandenes azp die eigene Anwendung nennen.
        if (audiences.Count > 1 && payload.TryGetProperty("azp", out JsonElement azp) && azp.ValueKind == JsonValueKind.String && azp.GetString() != clientId)
        {
            return "Das ID-Token ist für eine andere Anwendung bestimmt.";
        }

        // The given time is read as UTC. A DateTime of Local kind whose offset is not zero makes
        // the DateTimeOffset constructor throw.
        long unix = new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeSeconds();
        // A missing exp, or one that is not an integer, is treated as expired.
        if (!payload.TryGetProperty("exp", out JsonElement exp) || !exp.TryGetInt64(out long expired) || expired + (long)Skew.TotalSeconds < unix)
        {
            return "Das ID-Token ist abgelaufen.";
        }

        // nbf and iat are optional, and non-integer values are ignored rather than rejected.
        if (payload.TryGetProperty("nbf", out JsonElement nbf) && nbf.TryGetInt64(out long pending) && pending - (long)Skew.TotalSeconds > unix)
        {
            return "Das ID-Token gilt noch nicht.";
        }

        if (payload.TryGetProperty("iat", out JsonElement issued) && issued.TryGetInt64(out long created) && created - (long)Skew.TotalSeconds > unix)
        {
            return "Das ID-Token stammt aus der Zukunft. Geht die Uhr eines Servers falsch?";
        }

        // Nonce nur, wenn der Aufruf ihn verlangt.
        if (nonce is not null)
        {
            string got = payload.TryGetProperty("nonce", out JsonElement n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? string.Empty : string.Empty;
            // An absent or empty nonce in the token fails. The comparison runs in fixed time.
            if (got.Length == 0 || !ExternalCrypto.Same(got, nonce))
            {
                return "Das ID-Token gehört nicht zu dieser Anmeldung (Nonce).";
            }
        }

        // sub must be a non-empty string, because callers use it as the lasting identity key.
        if (!payload.TryGetProperty("sub", out JsonElement sub) || sub.ValueKind != JsonValueKind.String || sub.GetString()!.Length == 0)
        {
            return "Das ID-Token enthält keine Kennung (sub).";
        }

        return null;
    }

    private static bool Verify(string alg, string? kid, byte[] data, byte[] signature, JsonElement jwks)
    {
        if (!jwks.TryGetProperty("keys", out JsonElement keys) || keys.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        // The hash comes from the digits after the two-letter prefix, so "PS384" gives SHA384. Any
        // other suffix falls back to SHA256, which is safe only because alg has already passed the
        // allow list.
        HashAlgorithmName hash = alg[2..] switch { "384" => HashAlgorithmName.SHA384, "512" => HashAlgorithmName.SHA512, _ => HashAlgorithmName.SHA256 };

        foreach (JsonElement key in keys.EnumerateArray())
        {
            // Reads a string member of the current key, giving empty text when it is missing or
            // not a string.
            string str(string name) => key.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? string.Empty : string.Empty;

            // Nennt der Kopf eine Schlüsselkennung, zählen nur Schlüssel ohne Kennung oder mit der gleichen.
            if (kid is not null && str("kid").Length > 0 && str("kid") != kid)
            {
                continue;
            }

            // A key marked for another use, such as encryption, is skipped. A key with no use is
            // allowed.
            if (str("use").Length > 0 && str("use") != "sig")
            {
                continue;
            }

            if (str("alg").Length > 0 && str("alg") != alg)
            {
                continue;
            }

            try
            {
                // A leading 'R' or 'P' selects the RS and PS families, and it pairs only with RSA
                // keys.
                if ((alg[0] == 'P' || alg[0] == 'R') && str("kty") == "RSA")
                {
                    using RSA rsa = RSA.Create(new RSAParameters { Modulus = ExternalCrypto.FromBase64Url(str("n")), Exponent = ExternalCrypto.FromBase64Url(str("e")) });
                    // RSA keys under 2048 bits are skipped rather than trusted.
                    if (rsa.KeySize < 2048)
                    {
                        continue;
                    }

                    // PS algorithms use PSS padding and RS algorithms use PKCS#1 v1.5.
                    if (rsa.VerifyData(data, signature, hash, alg[0] == 'P' ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1))
                    {
                        return true;
                    }
                }
                else if (alg[0] == 'E' && str("kty") == "EC")
                {
                    // An unknown or missing crv skips the key.
                    ECCurve? curve = str("crv") switch { "P-256" => ECCurve.NamedCurves.nistP256, "P-384" => ECCurve.NamedCurves.nistP384, "P-521" => ECCurve.NamedCurves.nistP521, _ => null };
                    if (curve is null)
                    {
                        continue;
                    }

                    using ECDsa ecdsa = ECDsa.Create(new ECParameters { Curve = curve.Value, Q = new ECPoint { X = ExternalCrypto.FromBase64Url(str("x")), Y = ExternalCrypto.FromBase64Url(str("y")) } });
                    // JWS carries ECDSA signatures as fixed-width r followed by s, not DER, hence
                    // this format.
                    if (ecdsa.VerifyData(data, signature, hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
            {
                // Ein unbrauchbarer Schlüssel des Dienstes gilt als nicht vorhanden, nicht als Systemabsturz.
            }
        }

        // The result is also false when the key list is empty or no candidate key verifies.
        return false;
    }
}

using System.Security.Cryptography.X509Certificates;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Zertifikate aus eingefügtem Text lesen und als PEM ausgeben.</summary>
public static class SamlCertificates
{
    /// <summary>Liest alle Zertifikate aus dem Text: PEM-Blöcke oder, ohne PEM-Rahmen, Base64-Blöcke.
    /// Unlesbare Blöcke werden übergangen.</summary>
    /// <param name="text">Eingefügter Text mit einem oder mehreren Zertifikaten.</param>
    public static List<X509Certificate2> Parse(string? text)
    {
        var certs = new List<X509Certificate2>();
        // Null, empty or whitespace-only input yields an empty list, not an error.
        if (string.IsNullOrWhiteSpace(text))
            return certs;

        var blocks = new List<string>();
        if (text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal))
        {
            // Von BEGIN bis END je ein Stück.
            foreach (var chunk in text.Split("-----BEGIN CERTIFICATE-----", StringSplitOptions.RemoveEmptyEntries))
            {
                var end = chunk.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                if (end > 0)
                    blocks.Add(chunk[..end]);
            }
        }
        else
        {
            // Ohne PEM-Rahmen: Base64-Blöcke, getrennt durch Leerzeilen oder Semikolon.
            blocks.AddRange(text.Split(["\n\n", "\r\n\r\n", ";"], StringSplitOptions.RemoveEmptyEntries));
        }

        foreach (var raw in blocks)
        {
            try
            {
                // Whitespace is removed first so that base64 wrapped over many lines, e.g. 64
                // characters per line, decodes as one piece.
                var der = Convert.FromBase64String(new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                certs.Add(X509CertificateLoader.LoadCertificate(der));
            }
            catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
            {
                // Unlesbaren Block überspringen.
            }
        }

        return certs;
    }

    /// <summary>Gibt die Zertifikate als PEM-Blöcke aus, durch Zeilenumbrüche getrennt.</summary>
    /// <param name="certs">Die auszugebenden Zertifikate.</param>
    public static string ToPem(IEnumerable<X509Certificate2> certs)
        => string.Join("\n", certs.Select(c =>
            "-----BEGIN CERTIFICATE-----\n"
            + Convert.ToBase64String(c.RawData, Base64FormattingOptions.InsertLineBreaks)
            + "\n-----END CERTIFICATE-----"));
}

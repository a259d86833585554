using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class SignupRules
{
    /// <summary>
    /// \w matches Unicode letters, digits and underscore, so names are not limited to ASCII.
    /// </summary>
    [GeneratedRegex(@"^[\w\ \-'._@+]+$")]
    private static partial Regex NameRe();

    /// <remarks>
    /// Höchstens 64 Zeichen aus Buchstaben, Ziffern, Leerzeichen und -'._@+,
    /// ohne Leerraum am Rand und nicht nur aus Punkten.
    /// </remarks>
    public static bool ValidName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name.Length <= 64 && name == name.Trim() &&
        NameRe().IsMatch(name) && name.Trim('.').Length > 0;

    /// <summary>
    /// Typ nach den ersten Bytes, denn der gemeldete Typ stammt vom Einsendenden.
    /// </summary>
    public static (string Type, string Extension)? ImageType(byte[] data)
    {
        // Each length check guarantees that the bytes read below exist.
        if (data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return ("image/png", ".png");
        if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return ("image/jpeg", ".jpg");
        // A WebP file is a RIFF container with "WEBP" at offset 8, which needs more than 12 bytes.
        if (data.Length > 12 && System.Text.Encoding.ASCII.GetString(data, 0, 4) == "RIFF" &&
            System.Text.Encoding.ASCII.GetString(data, 8, 4) == "WEBP")
            return ("image/webp", ".webp");
        // Any other format, such as GIF or SVG, is rejected.
        return null;
    }
}

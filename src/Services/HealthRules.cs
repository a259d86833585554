/*
 * Checks one library entry for problems and returns them as (code, level, text) findings, where
 * level is "warn" or "info". Inspect runs its checks in a fixed order and appends matches to one
 * list. Each check can be switched off through its code in HealthSettings.Off. IsLang and the
 * alias table decide language matches, and the HardVideo and HardAudio sets drive the codec check.
 * YearOf and Median are standalone helpers, while Inspect reads only ready values such as
 * FolderYear and ExpectedMinutes.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public static partial class HealthRules
{
    /// <summary>Typische Codierungen, die Clients fast immer umwandeln müssen.</summary>
    public static readonly System.Collections.Generic.HashSet<string> HardVideo = new(System.StringComparer.OrdinalIgnoreCase)
        { "mpeg2video", "vc1", "wmv3", "wmv2", "msmpeg4v3", "msmpeg4v2", "mpeg4", "h263", "rv40", "theora", "mjpeg" };

    /// <summary>
    /// The audio codec finding fires only when every audio stream's codec is in this set, and
    /// lookups ignore case.
    /// </summary>
    public static readonly System.Collections.Generic.HashSet<string> HardAudio = new(System.StringComparer.OrdinalIgnoreCase)
        { "dts", "truehd", "mlp", "pcm_bluray", "pcm_dvd", "wmapro", "wmav2", "cook" };

    /// <summary>Alle Problemarten, die sich abschalten lassen.</summary>
    public static readonly string[] Codes = { "unmatched", "metadata", "year", "language", "codec", "imagesubs", "short", "noruntime", "duplicate" };

    /// <summary>
    /// A known code like "de" matches any of its aliases after trimming lang, so IsLang("GER ",
    /// "de") is true. An unknown code is compared directly, ignoring case but without trimming.
    /// </summary>
    public static bool IsLang(string? lang, string want)
    {
        // A missing or empty language never matches any wanted language.
        if (string.IsNullOrEmpty(lang))
        {
            return false;
        }

        return LangCodes.TryGetValue(want, out var codes)
            ? System.Array.Exists(codes, c => string.Equals(c, lang.Trim(), System.StringComparison.OrdinalIgnoreCase))
            : string.Equals(lang, want, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys ignore case, so "DE" also finds the German aliases.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> LangCodes = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = new[] { "de", "ger", "deu", "german", "deutsch" },
        ["en"] = new[] { "en", "eng", "english" },
        ["fr"] = new[] { "fr", "fre", "fra", "french" },
        ["es"] = new[] { "es", "spa", "spanish" },
        ["it"] = new[] { "it", "ita", "italian" },
        ["nl"] = new[] { "nl", "dut", "nld", "dutch" },
        ["ja"] = new[] { "ja", "jpn", "japanese" },
    };

    /// <summary>
    /// The match is case-sensitive, and unknown codes come back unchanged, so a wanted language
    /// "pt" shows up as "pt" in the messages.
    /// </summary>
    private static string LangName(string want) => want switch
    {
        "de" => "deutsch", "en" => "englisch", "fr" => "französisch", "es" => "spanisch",
        "it" => "italienisch", "nl" => "niederländisch", "ja" => "japanisch", _ => want,
    };

    /// <summary>Jahr aus dem Pfad, anhand des Dateinamens oder eines Ordners: „Name (2010)", „[2010]", „2010."</summary>
    public static int? YearOf(string? path)
    {
        // A missing path yields no year.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Erst der Ordner, dann die Datei selbst.
        foreach (var text in new[]
        {
            System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path) ?? string.Empty),
            System.IO.Path.GetFileNameWithoutExtension(path),
        })
        {
            // The folder name is tried before the file name, so "Film (2010)/Film 2011.mkv" gives
            // 2010. A path without a directory part is checked as an empty string.
            var m = YearRe().Match(text ?? string.Empty);
            if (m.Success)
            {
                // Group 1 is always four digits from 1900 to 2099, so parsing cannot fail.
                return int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    /// <summary>
    /// The year must stand at the start or end or be bounded by whitespace, dot, bracket,
    /// parenthesis, underscore or hyphen. "Name.2010.mkv" matches, while "A2010" does not.
    /// </summary>
    [GeneratedRegex("(?:^|[\\s.\\[(_-])((?:19|20)\\d{2})(?:$|[\\s.\\])_-])")]
    private static partial Regex YearRe();

    /// <summary>Median einer Folgen-Liste (null, wenn zu wenig Folgen für einen Vergleich da sind).</summary>
    public static double? Median(System.Collections.Generic.IEnumerable<double> values)
    {
        // Zero and negative values are dropped before counting.
        var sorted = values.Where(v => v > 0).Order().ToList();
        // Fewer than three positive values give no median.
        if (sorted.Count < 3)
        {
            return null; // zu wenige zum Vergleichen
        }

        // An odd count takes the middle value. An even count averages the two middle values, so
        // {20, 22, 40, 44} gives (22+40)/2 = 31.
        return sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[(sorted.Count / 2) - 1] + sorted[sorted.Count / 2]) / 2.0;
    }

    /// <summary>Prüft einen Eintrag und liefert die gefundenen Probleme (Code, Stufe, Text).</summary>
    public static System.Collections.Generic.List<(string Code, string Level, string Text)> Inspect(HealthInput i, HealthSettings s)
    {
        var findings = new System.Collections.Generic.List<(string, string, string)>();
        // A code listed in s.Off disables its check.
        bool On(string code) => !s.Off.Contains(code);

        // An empty setting falls back to "de", and the value is lower-cased so LangName's switch
        // can match it.
        var want = string.IsNullOrWhiteSpace(s.Language) ? "de" : s.Language.Trim().ToLowerInvariant();
        static bool IsLang(HealthStream a, string want) => HealthRules.IsLang(a.Language, want);

        // The metadata check runs only when this branch is skipped, meaning the entry has provider
        // ids or "unmatched" is switched off.
        if (On("unmatched") && !i.HasProviderIds)
        {
            findings.Add(("unmatched", "warn", "Nicht erkannt: keine Kennung von TMDb, TVDb oder IMDb – über „Identifizieren“ zuordnen"));
        }
        else if (On("metadata"))
        {
            if (!i.HasImage || !i.HasOverview)
            {
                // With both missing, the text reads "Bild und Beschreibung", otherwise only the
                // missing part is named.
                var missing = !i.HasImage && !i.HasOverview ? "Bild und Beschreibung" : (!i.HasImage ? "Bild" : "Beschreibung");
                findings.Add(("metadata", "info", "Es fehlt: " + missing));
            }
        }

        // This applies only to movies where both years are known. 2010 against 2011 passes, but
        // 2010 against 2012 is reported.
        if (On("year") && i.Type == "Movie" && i.Year is int y && i.FolderYear is int f && System.Math.Abs(y - f) > 1)
        {
            findings.Add(("year", "warn", "Jahr im Namen (" + f + ") passt nicht zu den Metadaten (" + y + ") – womöglich falsch erkannt"));
        }

        var audio = i.Streams.Where(x => x.Kind == "Audio").ToList();
        var subs = i.Streams.Where(x => x.Kind == "Subtitle").ToList();
        var video = i.Streams.FirstOrDefault(x => x.Kind == "Video");
        // The language check needs at least one audio track tagged with something other than
        // "und", so entries without tagged audio are skipped.
        var serves = audio.Count > 0 && audio.Any(a => !string.IsNullOrEmpty(a.Language) && a.Language != "und");
        var okAudio = audio.Any(a => IsLang(a, want));
        var wantedSubs = subs.Where(x => IsLang(x, want)).ToList();

        // The finding is info when subtitles in the wanted language exist and warn otherwise.
        if (On("language") && serves && !okAudio)
        {
            findings.Add(wantedSubs.Count > 0
                ? ("language", "info", "Kein " + LangName(want) + "er Ton, nur Untertitel")
                : ("language", "warn", "Weder " + LangName(want) + "er Ton noch " + LangName(want) + "e Untertitel"));
        }

        // This check does not depend on the "language" switch or on serves. It fires whenever
        // audio lacks the wanted language and every wanted subtitle is image-based.
        if (On("imagesubs") && !okAudio && wantedSubs.Count > 0 && wantedSubs.All(x => x.ImageSubtitle))
        {
            findings.Add(("imagesubs", "info", "Untertitel nur als Bild (PGS/VobSub): werden auf den meisten Geräten eingebrannt, das Video wird dafür umgewandelt"));
        }

        if (On("codec"))
        {
            var vc = video?.Codec;
            if (vc != null && HardVideo.Contains(vc))
            {
                findings.Add(("codec", "info", "Videoformat " + vc.ToUpperInvariant() + " wird fast immer umgewandelt"));
            }

            // A single audio track outside HardAudio suppresses this finding.
            if (audio.Count > 0 && audio.All(a => a.Codec != null && HardAudio.Contains(a.Codec)))
            {
                findings.Add(("codec", "info", "Nur " + string.Join("/", audio.Select(a => a.Codec!.ToUpperInvariant()).Distinct()) + "-Ton: wird für die meisten Geräte umgewandelt"));
            }
        }

        // A null, zero or negative runtime reports and returns early, so the short check is
        // skipped.
        if (On("noruntime") && !(i.Minutes > 0))
        {
            findings.Add(("noruntime", "warn", "Keine Laufzeit bekannt – Datei womöglich defekt oder nicht lesbar"));
            return findings;
        }

        // Abgeschnittene Dateien
        if (On("short") && i.Minutes is double m)
        {
            // Folge ist deutlich kürzer als die anderen (Mittel mindestens 10 Min., Folge unter der Hälfte davon).
            if (i.Type == "Episode" && i.ExpectedMinutes is double due && due >= 10 && m < due * 0.5)
            {
                // With an expected 44 minutes, a 20-minute episode is below 22 and gets reported.
                findings.Add(("short", "warn", "Deutlich kürzer als die anderen Folgen (" + System.Math.Round(m) + " statt etwa " + System.Math.Round(due) + " Min.) – Datei abgeschnitten?"));
                return findings;
            }

            // Film unter 20 Min. (sofern kein Kurzfilm)
            if (i.Type == "Movie" && !i.IsShort && m < 20)
            {
                // Movies marked IsShort are exempt from the 20-minute limit.
                findings.Add(("short", "warn", "Nur " + System.Math.Round(m) + " Min. lang – Datei abgeschnitten oder ein Ausschnitt?"));
                return findings;
            }
        }

        return findings;
    }
}

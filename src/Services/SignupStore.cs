/*
 * Keeps signup settings, keys, requests and consents in one JSON file under the plugin
 * configuration folder, always read and written as a whole. Reads and updates take the same lock.
 * An update reloads the file, applies the caller's change and writes the result back, so
 * concurrent changes in this process are not lost. Update is the only path that writes the file,
 * so edits to an object returned by Read stay in memory.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Fassung einer Rechtsseite mit Quelle, Format und Versionen.</summary>
public class LegalDoc
{
    public string Source { get; set; } = "";
    public string Format { get; set; } = "markdown";
    public bool Published { get; set; }
    public int Version { get; set; }
    public int ConsentVersion { get; set; }
    public DateTime? Updated { get; set; }
}

public class SignupData
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults apply to properties missing from the file, because deserialization starts from a
    /// new object.
    /// </summary>
    public string EmailMode { get; set; } = "required";
    public string AvatarMode { get; set; } = "optional";
    public List<SignupField> Fields { get; set; } = new();
    public int MinPassword { get; set; } = 8;
    public bool ManualApproval { get; set; } = true;
    public string KeyMode { get; set; } = "required";
    public SignupRights DefaultRights { get; set; } = new();
    public string PublicUrl { get; set; } = "";

    /// <summary>Datenschutz, Nutzungsbedingungen und Cookies.</summary>
    public LegalDoc Privacy { get; set; } = new();
    public LegalDoc Terms { get; set; } = new();
    public LegalDoc Cookies { get; set; } = new();

    /// <summary>
    /// Unknown names give null, so callers must check before using the result.
    /// </summary>
    public LegalDoc? DocOf(string name) => name switch
    {
        "privacy" => Privacy,
        "terms" => Terms,
        "cookies" => Cookies,
        _ => null
    };

    public Dictionary<string, string> Replacers { get; set; } = new();

    public bool CookieBanner { get; set; }
    public List<CookieService> Services { get; set; } = new();
    public List<ConsentEntry> Consents { get; set; } = new();
    public bool CaptchaEnabled { get; set; }

    /// <summary>"builtin", "hcaptcha", "turnstile" oder "recaptcha".</summary>
    public string CaptchaProvider { get; set; } = "builtin";
    public string CaptchaSiteKey { get; set; } = "";
    public string CaptchaSecret { get; set; } = "";
    public bool CaptchaRegistration { get; set; } = true;
    public bool CaptchaPasswordReset { get; set; }
    /// <summary>Signiert die eingebaute Rechenabfrage.</summary>
    public string SigningKey { get; set; } = "";

    public List<SignupKey> Keys { get; set; } = new();
    public List<SignupRequest> Requests { get; set; } = new();
}

/// <summary>
/// Ablage der Anmeldedaten. Schreibvorgänge laufen über einen gemeinsamen
/// Schalter, weil sich zwei gleichzeitige gegenseitig überschreiben.
/// </summary>
public static class SignupStore
{
    private static readonly object Gate = new();
    /// <summary>
    /// Reading ignores case, so files with differently cased property names still load.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private static string FileOf(IApplicationPaths paths) =>
        Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "signup.json");

    public static SignupData Read(IApplicationPaths paths)
    {
        lock (Gate) return Load(paths);
    }

    public static T Update<T>(IApplicationPaths paths, Func<SignupData, T> change)
    {
        lock (Gate)
        {
            // Loading under the lock means the change always applies to the latest saved state.
            var data = Load(paths);
            var result = change(data);
            var file = FileOf(paths);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            // Writing to a temporary file and moving it over the real one leaves the old file
            // complete if writing fails midway. If change throws, nothing is written.
            File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
            // On Unix-like systems this limits the file to its owner, since it holds the provider
            // secret, the signing key and the key hashes.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, file, true);
            return result;
        }
    }

    private static SignupData Load(IApplicationPaths paths)
    {
        var file = FileOf(paths);
        return File.Exists(file)
            ? JsonSerializer.Deserialize<SignupData>(File.ReadAllText(file), Json) ?? new()
            : new();
    }
}

/// <summary>Ein Dienst, der Cookies setzt oder Daten lädt, für die Cookie-Seite und die Einwilligung.</summary>
public class CookieService
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Purpose { get; set; } = "";
    public string Category { get; set; } = "functional";
    public string Url { get; set; } = "";
    public string Script { get; set; } = "";
}

/// <summary>Eine Zustimmung eines Kontos zu einer Fassung einer Rechtsseite.</summary>
public class ConsentEntry
{
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public DateTime At { get; set; }
    public string Doc { get; set; } = "";
    public int Version { get; set; }
}

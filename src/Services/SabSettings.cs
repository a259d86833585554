using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Verbindungsdaten zu einem SABnzbd-Server, mit weiteren Servern in <see cref="More"/>.
/// </summary>
public class SabSettings
{
    /// <summary>Dieser Server und alle weiteren.</summary>
    public IEnumerable<SabSettings> All()
    {
        // Only one level is flattened: servers listed in a nested server's own `More` are not
        // included.
        return new[] { this }.Concat(More);
    }

    /// <summary>Ob Adresse und Schlüssel gesetzt sind.</summary>
    [JsonIgnore]
    public bool Ready => Url.Length > 0 && ApiKey.Length > 0;

    /// <summary>Kennung des Servers.</summary>
    public string Id { get; set; } = "main";

    /// <summary>Anzeigename des Servers.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Weitere Server.</summary>
    public List<SabSettings> More { get; set; } = new();

    /// <summary>Adresse des Servers.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>API-Schlüssel des Servers.</summary>
    public string ApiKey { get; set; } = string.Empty;
}

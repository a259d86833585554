using Jellyfin.Plugin.BetterJellyfin.Services.Media;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Einen Dienst im Center ein- oder ausschalten.</summary>
public class MediaToggleBody
{
    public bool On { get; set; }
}

/// <summary>Eine Prowlarr-Instanz; mit Id eine Änderung, ohne eine neue.</summary>
public class ProwlarrBody
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? ApiKey { get; set; }
}

/// <summary>Die Einstellungen des Centers; was fehlt, bleibt wie gespeichert.</summary>
public class MediaSettingsBody
{
    public bool? Enabled { get; set; }
    public int? PollOpenSeconds { get; set; }
    public int? PollIdleMinutes { get; set; }
    public MonitorDeadlines? Monitor { get; set; }
}

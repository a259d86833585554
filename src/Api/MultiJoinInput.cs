namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Beitritt zu einer gemeinsamen Ansicht mit den eigenen Bibliotheken.</summary>
public class MultiJoinInput
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public string Owner { get; set; } = string.Empty;

    public List<string>? Libraries { get; set; }
}

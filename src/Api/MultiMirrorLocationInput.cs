namespace Jellyfin.Plugin.BetterJellyfin.Api;

// One mirror's storage location: a path.
public class MultiMirrorLocationInput {
    /// <summary>
    /// Null means no path was sent.
    /// </summary>
    public string? Path { get; set; }
}

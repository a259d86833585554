namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Defines the StyleRule type.
/// </summary>
public class StyleRule
{
    /// <summary>
    /// Defines the Off value.
    /// </summary>
    public bool Off { get; set; }

    /// <summary>
    /// Defines the T value.
    /// </summary>
    public string T { get; set; } = string.Empty;

    /// <summary>
    /// Defines the P value.
    /// </summary>
    public Dictionary<string, string> P { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Defines the Css value.
    /// </summary>
    public string Css { get; set; } = string.Empty;

    /// <summary>
    /// Defines the Pr value.
    /// </summary>
    public string Pr { get; set; } = string.Empty;
}

// Stands in for Radarr (films), on 127.0.0.1; the shared protocol and state are in Servarr.cs.
// Key radarr-key. Catalogue entries: {tmdbId, title, year, status, inCinemas?, digitalRelease?, physicalRelease?}.
using System.Text.Json.Nodes;

public sealed class Radarr : Servarr, IStandIn
{
    public override string Name => "radarr";
    protected override string App => "Radarr";
    protected override string Resource => "movie";
    protected override string IdField => "movieId";
    protected override string FileResource => "movieFile";

    /// <summary>Out when released, or when the date the profile waits for has passed.</summary>
    protected override void Refresh(JsonObject title)
    {
        title["hasFile"] ??= false;
        var dates = new[] { "inCinemas", "digitalRelease", "physicalRelease" }.Select(k => DateTime.TryParse(Str(title, k), out var d) ? d : (DateTime?)null);
        title["isAvailable"] = Str(title, "status") == "released" || dates.Any(d => d <= DateTime.UtcNow);
    }
}

/*
 * Plain classes with public settable properties that carry request data for issue operations,
 * holding no logic of their own.
 */
namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class IssueBody
{
    public string ItemId { get; set; }
    public string Kind { get; set; }
    public string? Message { get; set; }
}

public class IssueTextBody
{
    public string Text { get; set; }
}

public class IssueStatusBody
{
    public string Status { get; set; }
}

public class IssueRedownloadBody
{
    public string Guid { get; set; }
    /// <summary>
    /// Nullable, so an absent value stays null instead of defaulting to zero.
    /// </summary>
    public int? IndexerId { get; set; }
    public string? Title { get; set; }
    public bool KeepOld { get; set; }
    public int? Season { get; set; }
    public bool WholeSeason { get; set; }
}

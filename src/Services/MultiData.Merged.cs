using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Die zusammengeführten und beigetretenen Bibliotheken; ihre Typen stehen in MultiMerged.cs, mit der
/// dieser Teil in den Build kommt.
/// </summary>
public partial class MultiData
{
    public List<MultiJoinedLibrary> Joined { get; set; } = new();
    public List<MultiMergedLibrary> Merged { get; set; } = new();
}

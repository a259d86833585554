namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>共享黑名单。</summary>
public class MultiExcludeInput
{
    /// <summary>名单所属的一侧。</summary>
    public string? Side { get; set; }

    /// <summary>要增删的黑名单项。</summary>
    public List<string>? Tokens { get; set; }
}

/// <summary>多服设置。</summary>
public class MultiBlockInput
{
    /// <summary>只认自有媒体，默认开。</summary>
    public bool OwnMediaOnly { get; set; } = true;

    /// <summary>直播共享模式。</summary>
    public string? LiveShareMode { get; set; }

    /// <summary>订阅的直播频道。</summary>
    public List<string>? LiveShareChannels { get; set; }

    /// <summary>功能选择。</summary>
    public List<string>? Features { get; set; }

    /// <summary>整片库共享的片库。</summary>
    public List<string>? Libraries { get; set; }

    /// <summary>自动排除已共享媒体。</summary>
    public bool? DirectoryExcludeShared { get; set; }

    /// <summary>手动排除的层级路径。</summary>
    public List<string>? DirectoryExclude { get; set; }

    /// <summary>不自动发布层级。</summary>
    public bool? DirectoryOptOut { get; set; }
}

/// <summary>多服归属标识。</summary>
public class MultiLabelsInput
{
    /// <summary>显示归属标识。</summary>
    public bool Show { get; set; }
}

/// <summary>多服映射根。</summary>
public class MultiMirrorLocationInput
{
    /// <summary>映射根目录；空=关。</summary>
    public string? Path { get; set; }
}

/// <summary>多服共享设置。</summary>
public class MultiShareInput
{
    /// <summary>是否导入它方共享的媒体。</summary>
    public bool Import { get; set; }

    /// <summary>向外共享的媒体类型。</summary>
    public List<string>? ShareOut { get; set; }

    /// <summary>共享名称。</summary>
    public string? Label { get; set; }

    /// <summary>显示本服名称与图标。</summary>
    public bool? ShowLabel { get; set; }

    /// <summary>共享直播/频道。</summary>
    public bool? ShareLiveTv { get; set; }

    /// <summary>导入直播/频道。</summary>
    public bool? ImportLiveTv { get; set; }
}

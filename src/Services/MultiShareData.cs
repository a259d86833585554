using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Eine Bitte einer Instanz, etwas freizugeben.</summary>
public class MultiShareRequest
{
    public string Id { get; set; } = MultiStore.NewId();
    public string Kind { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string Status { get; set; } = "pending";
    public DateTime At { get; set; }
    public DateTime? DecidedAt { get; set; }
}

/// <summary>Sperre eines Benutzers einer gekoppelten Instanz für Inhalte dieser Instanz.</summary>
public class MultiUserBlock
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime At { get; set; }
    public List<string> Libraries { get; set; } = new();
    public List<MultiBlockedTitle> Titles { get; set; } = new();
    public List<MultiBlockedChannel> Channels { get; set; } = new();
    public bool LiveAll { get; set; }
}

/// <summary>Ein gesperrter Titel.</summary>
public class MultiBlockedTitle
{
    /// <summary>Kennung des Titels auf der sperrenden Instanz.</summary>
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int? Year { get; set; }
}

/// <summary>Ein gesperrter Sender.</summary>
public class MultiBlockedChannel
{
    /// <summary>Kennung des Senders auf der sperrenden Instanz.</summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Ein Sender, den eine Instanz teilt.</summary>
public class MultiLiveChannel
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public bool Logo { get; set; }
}

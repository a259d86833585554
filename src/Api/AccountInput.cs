/*
 * Request-body shapes for the account endpoints. The classes only carry settable properties, with
 * no methods or checks. A member the body leaves out keeps its default: null for the nullable
 * strings and lists, and false or zero for value types unless an initializer sets something else.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class AccountInput
{
    public string? Password { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
}

public class LocalUserInput
{
    public string? Name { get; set; }
    public string? Password { get; set; }
    public string? Email { get; set; }
    public bool Admin { get; set; }
    /// <summary>
    /// Starts true, so a body that omits this field gets access to all libraries while Libraries
    /// stays null.
    /// </summary>
    public bool AllLibraries { get; set; } = true;
    public List<string>? Libraries { get; set; }
    public bool AllowDownload { get; set; } = true;
}

public class AccountDeleteInput
{
    public string? Password { get; set; }
    public string? Confirm { get; set; }
}

public class AccountStateInput
{
    public bool Enabled { get; set; }
}

public class TempInput
{
    public string? Name { get; set; }
    public string? Password { get; set; }
    public string? Email { get; set; }
    public string? Note { get; set; }
    public List<string>? Items { get; set; }
    public List<string>? Libraries { get; set; }
    public bool Exclusive { get; set; }
    public bool SingleItem { get; set; }
    /// <summary>
    /// An omitted DurationHours is 0 and an omitted ExpiresAt is null.
    /// </summary>
    public int DurationHours { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int MaxPlays { get; set; }
    public bool AutoDisable { get; set; }
    public bool ResetCounters { get; set; }
}

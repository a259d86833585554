/*
 * Defines the central user directory. MultiCentralUser refers to MultiRole and MultiGroup through
 * lists of their ids, and carries its own per-instance MultiGrant and MultiLock entries.
 * MultiDirectoryEntry is what an instance receives about one user: names, permissions, and library
 * and content limits as plain lists, with no role or group ids. Ids and timestamps get their
 * values at construction, so a loaded object ends up with whatever the stored JSON supplies.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Ein Benutzer des zentralen Verzeichnisses.</summary>
public class MultiCentralUser
{
    /// <summary>
    /// Each new user gets an id from MultiStore.NewId at construction; a user read from storage
    /// ends up with the stored id when the JSON has one.
    /// </summary>
    public string Id { get; set; } = MultiStore.NewId();
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public bool Disabled { get; set; }
    /// <summary>
    /// Roles and groups are held as their Id strings, so a user stores references rather than
    /// copies.
    /// </summary>
    public List<string> RoleIds { get; set; } = new();
    public List<string> GroupIds { get; set; } = new();
    /// <summary>
    /// Denied permissions are kept at three levels, each in its own list: on the user, on a group
    /// and on each grant.
    /// </summary>
    public List<string> DeniedPermissions { get; set; } = new();
    public List<MultiGrant> Grants { get; set; } = new();
    public List<MultiLock> Locks { get; set; } = new();
    /// <summary>
    /// Set to the UTC time at construction; loading overwrites it with the stored value.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.UtcNow;
}

/// <summary>Eine Rolle: benannte Sammlung von Rechten, optional nur auf bestimmten Instanzen.</summary>
public class MultiRole
{
    public string Id { get; set; } = MultiStore.NewId();
    public string Name { get; set; } = string.Empty;
    public bool Builtin { get; set; }
    public List<string> Permissions { get; set; } = new();
    public List<string> Instances { get; set; } = new();
}

/// <summary>Eine Gruppe: Rollen, Freigaben und Einschränkungen für ihre Mitglieder.</summary>
public class MultiGroup
{
    public string Id { get; set; } = MultiStore.NewId();
    public string Name { get; set; } = string.Empty;
    public List<string> RoleIds { get; set; } = new();
    public List<MultiGrant> Grants { get; set; } = new();
    public List<string> Instances { get; set; } = new();
    public List<string> DeniedPermissions { get; set; } = new();
    public List<string> HiddenLibraryNames { get; set; } = new();
    public List<string> BlockedTags { get; set; } = new();
    /// <summary>
    /// A null value means no rating limit is set, which is different from 0.
    /// </summary>
    public int? MaxParentalRating { get; set; }
}

/// <summary>Freigabe (oder Verbot) auf einer Instanz.</summary>
public class MultiGrant
{
    public string InstanceId { get; set; } = string.Empty;
    /// <summary>
    /// A grant with Deny set to true records a prohibition on InstanceId instead of access.
    /// </summary>
    public bool Deny { get; set; }
    public bool AllLibraries { get; set; }
    public List<string> Libraries { get; set; } = new();
    public List<string> DeniedLibraries { get; set; } = new();
    /// <summary>Rechte, die auf dieser Instanz entzogen sind.</summary>
    public List<string> Denied { get; set; } = new();
}

/// <summary>Sperre eines zentralen Benutzers: global, für die Gruppe geteilter Instanzen oder eine Instanz.</summary>
public class MultiLock
{
    public string Id { get; set; } = MultiStore.NewId();
    /// <summary>
    /// Starts as "global" with an empty Target.
    /// </summary>
    public string Scope { get; set; } = "global";
    public string Target { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string By { get; set; } = string.Empty;
    public DateTime At { get; set; } = DateTime.UtcNow;
}

/// <summary>Was eine Instanz im Verzeichnis-Versand über einen zentralen Benutzer erfährt.</summary>
public class MultiDirectoryEntry
{
    public string CentralId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<string> Permissions { get; set; } = new();
    public bool AllLibraries { get; set; }
    public List<string> Libraries { get; set; } = new();
    public List<string> DeniedLibraries { get; set; } = new();
    public List<string> DeniedLibraryNames { get; set; } = new();
    public List<string> BlockedTags { get; set; } = new();
    public int? MaxParentalRating { get; set; }
    public List<string> BlockedOrigins { get; set; } = new();
}

/*
 * Input classes with no logic, used as data holders: omitted string and list properties stay null,
 * and omitted booleans default to false. MultiGrantInput is nested as a list in both
 * MultiCentralUserInput and MultiGroupInput.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MultiGrantInput
{
    /// <summary>
    /// If a request omits this property, deserialization leaves it null, so consumers must check it
    /// themselves.
    /// </summary>
    public string? InstanceId { get; set; }
    /// <summary>
    /// A grant that omits Deny is treated as a non-deny grant.
    /// </summary>
    public bool Deny { get; set; } = false;
    public bool AllLibraries { get; set; } = false;
    public List<string>? Libraries { get; set; }
    public List<string>? Denied { get; set; }
    public List<string>? DeniedLibraries { get; set; }
}

public class MultiLockInput
{
    public string? Scope { get; set; }
    public string? Target { get; set; }
    public string? Reason { get; set; }
}

public class MultiCentralUserInput
{
    public string? Name { get; set; }
    public string? Password { get; set; }
    public string? Email { get; set; }
    public bool Disabled { get; set; } = false;
    public List<string>? RoleIds { get; set; }
    public List<string>? GroupIds { get; set; }
    /// <summary>
    /// Each entry carries its own InstanceId, so one user can hold different grants per instance.
    /// </summary>
    public List<MultiGrantInput>? Grants { get; set; }
    public List<string>? DeniedPermissions { get; set; }
}

public class MultiRoleInput
{
    public string? Name { get; set; }
    public List<string>? Permissions { get; set; }
    public List<string>? Instances { get; set; }
}

public class MultiGroupInput
{
    public string? Name { get; set; }
    public List<string>? RoleIds { get; set; }
    public List<MultiGrantInput>? Grants { get; set; }
    public List<string>? Instances { get; set; }
    public List<string>? DeniedPermissions { get; set; }
    public List<string>? HiddenLibraryNames { get; set; }
    public List<string>? BlockedTags { get; set; }
    /// <summary>
    /// Nullable, so an omitted value (null) stays distinct from an explicit 0.
    /// </summary>
    public int? MaxParentalRating { get; set; }
}

public class MultiVerifyInput
{
    /// <summary>
    /// Declared non-nullable, but null! means a body that omits this property still leaves it null
    /// at runtime.
    /// </summary>
    public string CentralId { get; set; } = null!;
    public string Password { get; set; } = null!;
}

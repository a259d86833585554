/*
 * Settings classes for self-signup: the rights a new account gets, the extra form fields,
 * invitation keys that carry rights and use counts, and signup requests that hold their own rights
 * and a key label.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public class SignupRights
{
    public bool Download { get; set; }
    public bool LiveTv { get; set; }
    /// <summary>
    /// A fresh rights object allows all libraries, transcoding and remote access and is hidden;
    /// Libraries starts as an empty list, not null.
    /// </summary>
    public bool AllLibraries { get; set; } = true;
    public List<string> Libraries { get; set; } = new();
    public bool Transcoding { get; set; } = true;
    public bool RemoteAccess { get; set; } = true;
    public bool Hidden { get; set; } = true;
    public string WishMode { get; set; } = "free";
    public string? WishProfile { get; set; }
}

public class SignupField
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = string.Empty;
    public bool Required { get; set; }
}

public class SignupKey
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
    public SignupRights Rights { get; set; } = new();
    /// <summary>
    /// A new key allows one use, counts none yet, and leaves Expires unset.
    /// </summary>
    public int MaxUses { get; set; } = 1;
    public int Uses { get; set; }
    public DateTime? Expires { get; set; }
    public bool Active { get; set; } = true;
    public bool AutoApprove { get; set; }
    public DateTime Created { get; set; }
}

public class SignupRequest
{
    public string UserId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public Dictionary<string, string> Fields { get; set; } = new();
    public SignupRights Rights { get; set; } = new();
    public DateTime Created { get; set; }
    public string? KeyLabel { get; set; }
}

/*
 * Request bodies bound from JSON: account data with password, name and email, a new local user
 * with admin flag and library choices, and a delete request carrying a password and confirmation
 * text.
 */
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
    public List<string>? Libraries { get; set; }
    /// <summary>
    /// When the body omits these two flags, they stay true through the initializers.
    /// </summary>
    public bool AllLibraries { get; set; } = true;
    public bool AllowDownload { get; set; } = true;
}

public class AccountDeleteInput
{
    public string? Password { get; set; }
    public string? Confirm { get; set; }
}

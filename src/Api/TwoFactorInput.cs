using Jellyfin.Data.Enums;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// DTO for settings update.
/// </summary>
public class TwoFactorSettingsInput
{
    /// <summary>
    /// Gets or sets the require mode.
    /// </summary>
    public string? Require { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to allow app-based 2FA.
    /// </summary>
    public bool AllowApp { get; set; } = true;

    /// <summary>
    /// Gets or sets a value indicating whether to allow email-based 2FA.
    /// </summary>
    public bool AllowMail { get; set; } = true;

    /// <summary>
    /// Gets or sets the issuer name for TOTP.
    /// </summary>
    public string? Issuer { get; set; }
}

/// <summary>
/// DTO for verifying a 2FA code.
/// </summary>
public class TwoFactorInput
{
    /// <summary>
    /// Gets or sets the password for verification.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// Gets or sets the 2FA code.
    /// </summary>
    public string? Code { get; set; }
}

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// The links that are sent along: the server's address and what each message buttons to.
/// </summary>
public class MailLinksInput
{
    /// <summary>Gets or sets the server's address.</summary>
    public string? Url { get; set; }

    /// <summary>Gets or sets what the approved message links to.</summary>
    public string? Approved { get; set; }

    /// <summary>Gets or sets what the admin message links to.</summary>
    public string? Admin { get; set; }
}

/// <summary>
/// The placeholders and what they are replaced with.
/// </summary>
public class MailPlaceholdersInput
{
    /// <summary>Gets or sets the substitutes.</summary>
    public Dictionary<string, string>? Values { get; set; }
}

/// <summary>
/// What the mail page asks to be saved.
/// </summary>
public class MailSettingsInput
{
    /// <summary>Gets or sets the server to hand mail to.</summary>
    public string? Host { get; set; }

    /// <summary>Gets or sets the port.</summary>
    public int Port { get; set; }

    /// <summary>Gets or sets how the connection is secured: none, tls, or starttls.</summary>
    public string? Encryption { get; set; }

    /// <summary>Gets or sets the account the plugin signs in with.</summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Gets or sets a new password. Empty keeps the one that is stored — the page never gets
    /// it back, so saving without typing one must not blank it.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>Gets or sets whether to remove the stored password.</summary>
    public bool ClearPassword { get; set; }

    /// <summary>Gets or sets the sender's name.</summary>
    public string? FromName { get; set; }

    /// <summary>Gets or sets the sender's address.</summary>
    public string? FromAddress { get; set; }

    /// <summary>Gets or sets where notices for the admin go.</summary>
    public string? AdminAddress { get; set; }

    /// <summary>Gets or sets the server's name.</summary>
    public string? ServerName { get; set; }

    /// <summary>Gets or sets whether a certificate is trusted that could not be verified.</summary>
    public bool AllowInvalidCertificate { get; set; }
}

/// <summary>
/// What the page sends for a template.
/// </summary>
public class MailTemplateInput
{
    /// <summary>Gets or sets whether the message goes out at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>Gets or sets the subject.</summary>
    public string? Subject { get; set; }

    /// <summary>Gets or sets the body. Jellyfin's placeholders are written in it.</summary>
    public string? Body { get; set; }

    /// <summary>Gets or sets whether the body is HTML rather than plain text.</summary>
    public bool Html { get; set; }
}

/// <summary>
/// The logo the page wants next to its buttons.
/// </summary>
public class MailLogoInput
{
    /// <summary>Gets or sets the file's name as Jellyfin keeps it.</summary>
    public string? Name { get; set; }
}

/// <summary>
/// An image, given by the page.
/// </summary>
public class MailImageInput
{
    /// <summary>Gets or sets it as a data URI, or with the prefix Jellyfin reports already gone.</summary>
    public string? Data { get; set; }
}

/// <summary>
/// The address the plugin sends to.
/// </summary>
public class MailAddressInput
{
    /// <summary>Gets or sets the address.</summary>
    public string? Email { get; set; }
}

/// <summary>
/// Which notices the plugin sends at all.
/// </summary>
public class MailNoticesInput
{
    /// <summary>Gets or sets each notice's switch.</summary>
    public Dictionary<string, bool>? Values { get; set; }
}

/// <summary>
/// An invitation by mail.
/// </summary>
public class MailInviteInput
{
    /// <summary>Gets or sets whose address it goes to.</summary>
    public string? To { get; set; }

    /// <summary>Gets or sets the name the page fills in.</summary>
    public string? Name { get; set; }

    /// <summary>Gets or sets what it is said to be for.</summary>
    public string? Note { get; set; }

    /// <summary>Gets or sets the plugin's invitation: its moves, its limits, whether it waits.</summary>
    public string? Key { get; set; }

    /// <summary>Gets or sets what to do: invite, approve, or kind.</summary>
    public string? Mode { get; set; }

    /// <summary>Gets or sets the hours the invitation is valid for, as a number when it is typed.</summary>
    public int Hours { get; set; }

    /// <summary>Gets or sets the name to pre-fill the sign-up with.</summary>
    public string? UserName { get; set; }

    /// <summary>Gets or sets whether the invitation derives its own from the note.</summary>
    public bool NewKey { get; set; }

    /// <summary>Gets or sets whether a person who signs up through it is approved directly.</summary>
    public bool AutoApprove { get; set; } = true;
}

/// <summary>
/// What counts as a new place before a message goes out.
/// </summary>
public class MailLoginAlertInput
{
    /// <summary>Gets or sets how long a place remembers a sign-in, in days.</summary>
    public int RememberDays { get; set; }

    /// <summary>Gets or sets whether every client remembers its own.</summary>
    public bool IgnoreLocal { get; set; }

    /// <summary>Gets or sets whether a new device is told about as well.</summary>
    public bool AlsoNewDevice { get; set; }
}

/// <summary>
/// A test message, to an address of choice.
/// </summary>
public class MailTestInput
{
    /// <summary>Gets or sets the recipient.</summary>
    public string? To { get; set; }
}

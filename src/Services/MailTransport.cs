using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Eine zu versendende Mail.</summary>
public sealed record OutgoingMail(string To, string Subject, string Body, string? Html = null);

/// <summary>Ein Versand, der scheitert.</summary>
public class MailException : Exception
{
    /// <summary>
    /// The message is passed through unchanged to be shown as the reason the sending failed.
    /// </summary>
    public MailException(string message) : base(message) { }
}

using System;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>
/// Set when an external sign-in keeps being refused against a Jellyfin server the plugin has
/// already approved, so the log out explains itself instead of sending the browser away again.
/// </summary>
public sealed class ExternalAuthException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExternalAuthException"/> class.
    /// </summary>
    public ExternalAuthException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExternalAuthException"/> class.
    /// </summary>
    /// <param name="message">What to tell the person who is about to be signed out.</param>
    public ExternalAuthException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ExternalAuthException"/> class.
    /// </summary>
    /// <param name="message">What to tell the person who is about to be signed out.</param>
    /// <param name="inner">What turned out to be wrong underneath.</param>
    public ExternalAuthException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/*
 * Exception type for a failed external sign-in, with constructors taking nothing, a message, or a
 * message plus inner cause.
 */
using System;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

/// <summary>Fehler bei einer externen Anmeldung.</summary>
public sealed class ExternalAuthException : Exception
{
    public ExternalAuthException()
    {
    }

    public ExternalAuthException(string message) : base(message)
    {
    }

    public ExternalAuthException(string message, Exception inner) : base(message, inner)
    {
    }
}

using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Fehler beim Zugriff auf einen Arr-Server.</summary>
public sealed class ArrException : Exception
{
    /// <summary>
    /// Thrown with a message only; no inner exception is kept.
    /// </summary>
    public ArrException(string message)
        : base(message)
    {
    }
}

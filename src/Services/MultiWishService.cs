using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Wishes between paired instances: MultiWatcher ticks it; a changed wish nudges it so the
/// next round runs at once instead of waiting for the tick.</summary>
public partial class MultiWishService
{
    private static readonly SemaphoreSlim Signal = new(0, 1);

    /// <summary>Wakes the service early; several nudges before the next round count as one.</summary>
    public static void Nudge()
    {
        try
        {
            Signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // Already nudged.
        }
    }

    /// <summary>Waits for a nudge or the timeout; true when nudged.</summary>
    public static Task<bool> WaitAsync(TimeSpan timeout, CancellationToken token) => Signal.WaitAsync(timeout, token);
}

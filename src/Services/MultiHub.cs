/*
 * Enumerations that classify network addresses and sync results, with explicit numbers so each
 * member's value stays fixed regardless of order.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public enum MultiNetClass
{
    Public = 0,
    Private = 1,
    Loopback = 2,
    LinkLocal = 3,
    Metadata = 4,
    Special = 5,
}

public enum MultiSyncOutcome
{
    Invalid = 0,
    Duplicate = 1,
    Stale = 2,
    Applied = 3,
}

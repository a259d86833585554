/*
 * Declares the four-value MultiSyncOutcome enum; Invalid is 0, so a default-initialized outcome
 * reads as Invalid.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using Jellyfin.Database.Implementations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public enum MultiSyncOutcome
{
    Invalid,
    Duplicate,
    Stale,
    Applied
}

/*
 * Holds an optional side string and an optional list of tokens.
 */
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class MultiExcludeInput {
    public string? Side { get; set; }
    public List<string>? Tokens { get; set; }
}

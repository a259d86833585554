using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services.Media;

/// <summary>The home screen's "what happens next" for one monitored title.</summary>
public sealed record MonitorNext(DateTime At, string Label);

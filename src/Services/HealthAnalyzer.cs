/*
 * Declares the input records for a health check: one media item's metadata flags, years, runtimes
 * and streams, each with kind, language, codec and image-subtitle flag.
 */
using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

public sealed record HealthStream(string Kind, string Language, string Codec, bool ImageSubtitle);

public sealed record HealthInput(string Type, int? Year, int? FolderYear, bool HasImage, bool HasOverview, bool HasProviderIds, double? Minutes, double? ExpectedMinutes, bool IsShort, IReadOnlyList<HealthStream> Streams);

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Ein Erscheinungsbild nehmen — der Stand der eingestellten Schlüssel.
/// </summary>
public class AppearanceProfile
{
    /// <summary>Die Kennung — "normal" gehört der von der Migration angelegten Fabrikkopie.</summary>
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    /// <summary>Der Wert jedes gemerkten Schlüssels, im Format, in dem er in der Einstellung steht.</summary>
    public Dictionary<string, JsonElement> Values { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>Wann zuletzt etwas an diesem Stand geändert wurde.</summary>
    public DateTime Changed { get; set; }
}

/// <summary>
/// Der Inhalt der Datei.
/// </summary>
public class AppearanceData
{
    public List<AppearanceProfile> Profiles { get; set; } = new();

    /// <summary>Das Profil im Einsatz.</summary>
    public string Active { get; set; } = "normal";

    /// <summary>Das auf Knopfdruck aufgerufene.</summary>
    public string Default { get; set; } = "normal";
}

/// <summary>
/// Die Erscheinungsbilder — gemerkte Einstellungsstände zum Wechseln.
/// </summary>
public static class AppearanceProfiles
{
    /// <summary>Der Stand, der in der Einstellung gewesen ist, als die Profile eingerichtet wurden.</summary>
    public const string NormalId = "normal";

    public const int MaxProfiles = 50, MaxName = 40, MaxDescription = 200;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>
    /// Die Schlüssel, die ein Profil sich merkt.
    /// </summary>
    public static readonly string[] Keys = new[]
    {
        "NativeDesign", "AccentColor", "AccentLightColor", "ButtonColor", "BgTopColor", "BgBottomColor",
        "BackgroundStyle", "HeaderColor", "HeaderOpacity", "DrawerColor", "SurfaceColor", "BorderColor",
        "TextColor", "DimTextColor", "CornerRadius", "BlurStrength", "AreaBgDim", "UseDefaultLogo",
        "LogoUrl", "LogoData", "BackgroundImageUrl", "BackgroundImageData", "BackgroundScope",
        "BgMoviesUrl", "BgMoviesData", "BgSeriesUrl", "BgSeriesData", "BgMusicUrl", "BgMusicData",
        "IntroStyle", "IntroText", "ReplaceSpinner", "CustomCss", "IntroOnLogin", "IntroMode",
        "LoginShowLogo", "LoginShowServerName", "LoginShowDisclaimer", "DisclaimerHtml",
        "HoverPreview", "HoverPreviewDelay", "DesignTheme", "LayoutCardSize", "LayoutCardTitles",
        "LayoutDensity", "LayoutContentWidth", "LayoutHeader", "MediaMode", "TvOriginalHome",
    };

    /// <summary>
    /// Die Farben, die die kleine Vorschau eines Profils zeigt.
    /// </summary>
    public static readonly string[] PreviewKeys = new[]
    {
        "BgTopColor", "BgBottomColor", "SurfaceColor", "AccentColor", "TextColor",
    };

    /// <summary>
    /// Die kleine Aufbereitung des Stands zu einer Seite.
    /// </summary>
    public static Dictionary<string, string> Preview(IReadOnlyDictionary<string, JsonElement> values)
    {
        // Only preview keys holding a string that passes IsColor are kept; others are left out
        // rather than given a default.
        return PreviewKeys
            .Where(k => values.TryGetValue(k, out var v)
                     && v.ValueKind == JsonValueKind.String
                     && AppearancePresets.IsColor(v.GetString()))
            .ToDictionary(k => k, k => values[k].GetString(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Every entry in Keys must name a public property of PluginConfiguration, or the
    /// null-forgiving access throws.
    /// </summary>
    private static PropertyInfo Prop(string key) => typeof(PluginConfiguration).GetProperty(key)!;

    private static string File(IApplicationPaths paths)
        => Path.Combine(paths.PluginConfigurationsPath, "BetterJellyfin", "appearance-profiles.json");

    /// <summary>
    /// Der Stand der Einstellung zu diesem Zeitpunkt.
    /// </summary>
    public static Dictionary<string, JsonElement> Snapshot(PluginConfiguration config)
        => Keys.ToDictionary(k => k, k => JsonSerializer.SerializeToElement(
            Prop(k).GetValue(config), Prop(k).PropertyType, (JsonSerializerOptions?)null),
            StringComparer.Ordinal);

    /// <summary>
    /// Den Stand in die Einstellung schreiben.
    /// </summary>
    public static void Apply(
        PluginConfiguration config, IReadOnlyDictionary<string, JsonElement> values)
    {
        foreach (var key in Keys)
        {
            if (!values.TryGetValue(key, out var value))
            {
                continue;
            }

            try
            {
                var property = Prop(key);
                // A stored value whose type no longer matches throws JsonException and leaves the
                // current setting in place.
                var read = JsonSerializer.Deserialize(value, property.PropertyType, (JsonSerializerOptions?)null);
                if (read is null && property.PropertyType.IsValueType)
                {
                    continue;
                }

                // A null string becomes empty; other reference types take null.
                property.SetValue(config, read ?? (property.PropertyType == typeof(string) ? string.Empty : null));
            }
            catch (JsonException)
            {
                // Ein unlesbarer Wert lässt die bisherige Einstellung stehen.
            }
        }
    }

    public static string CleanName(string name)
    {
        var cleaned = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Cut to MaxName after removing control characters, then trimmed again so the cut leaves
        // no trailing space.
        return cleaned.Length <= MaxName ? cleaned : cleaned[..MaxName].Trim();
    }

    public static string CleanDescription(string text)
    {
        // Line breaks survive here, unlike in names; other control characters are removed.
        var cleaned = new string((text ?? string.Empty).Where(c => !char.IsControl(c) || c == '\n').ToArray()).Trim();
        return cleaned.Length <= MaxDescription ? cleaned : cleaned[..MaxDescription].Trim();
    }

    /// <summary>
    /// Die Namenprüfung — null wenn der Name geht.
    /// </summary>
    public static string? NameProblem(AppearanceData data, string name, string? exceptId = null)
    {
        if (name.Length == 0)
        {
            return "Bitte gib einen Namen ein.";
        }

        // Names are compared ignoring case; exceptId lets a profile keep its own name when
        // renamed.
        return data.Profiles.Exists(p => p.Id != exceptId
                && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ? "Ein Profil mit diesem Namen gibt es schon."
            : null;
    }

    /// <summary>
    /// Das vorhandene Erscheinungsbild namentlich einfügen beim ersten Mal.
    /// </summary>
    public static AppearanceData Migrate(AppearanceData? data, PluginConfiguration config, DateTime now)
    {
        data ??= new AppearanceData();
        if (!data.Profiles.Exists(p => p.Id == NormalId))
        {
            // The factory copy goes first and takes the current configuration, so the setup loses
            // nothing already set.
            data.Profiles.Insert(0, new AppearanceProfile
            {
                Id = NormalId,
                Name = "Normal",
                Values = Snapshot(config),
                Changed = now,
            });
            data.Active = NormalId;
        }

        // An Active or Default pointing at a deleted profile falls back to "normal", which the
        // step above guarantees exists.
        if (!data.Profiles.Exists(p => p.Id == data.Active))
        {
            data.Active = NormalId;
        }

        if (!data.Profiles.Exists(p => p.Id == data.Default))
        {
            data.Default = NormalId;
        }

        return data;
    }

    // Was die Datei nicht lesen kann, wird wie noch keine behandelt (wird aufgefüllt).
    private static AppearanceData Load(IApplicationPaths paths)
    {
        try
        {
            // A missing file or one deserialising to null both yield an empty set, which Migrate
            // then fills.
            return File(paths) is string path && System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<AppearanceData>(System.IO.File.ReadAllText(path)) ?? new AppearanceData()
                : new AppearanceData();
        }
        catch (JsonException)
        {
            return new AppearanceData();
        }
    }

    private static void Save(IApplicationPaths paths, AppearanceData data)
    {
        var path = File(paths)!;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written to a side file and moved over the target, so a crash mid-write leaves the old
        // file whole.
        var staging = path + ".tmp";
        System.IO.File.WriteAllText(staging, JsonSerializer.Serialize(data, Json));
        System.IO.File.Move(staging, path, true);
    }

    /// <summary>
    /// Die Verwaltungsaktion — liefert null bei Erfolg. Der Stand des Einsatzes wird erst übernommen.
    /// </summary>
    public static string? Change(IApplicationPaths paths, PluginConfiguration config,
                                 Func<AppearanceData, string?> change, out bool applied)
        => Change(paths, config, change, false, out applied);

    /// <param name="applyActive">Den Einsatz übernehmen, auch wenn er gleich geblieben ist.</param>
    public static string? Change(IApplicationPaths paths, PluginConfiguration config,
                                 Func<AppearanceData, string?> change, bool applyActive, out bool applied)
    {
        // Gate serialises load, change and save, so two concurrent changes cannot overwrite each
        // other's file.
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            var data = Migrate(Load(paths), config, now);
            var active = data.Profiles.Find(p => p.Id == data.Active)!;
            // The active profile first takes the live configuration, so edits made outside the
            // profiles are kept before any switch.
            active.Values = Snapshot(config);
            active.Changed = now;

            var before = data.Active;
            var problem = change(data);
            applied = false;
            // On a returned problem nothing is applied or saved; the in-memory changes are
            // discarded.
            if (problem is not null)
            {
                return problem;
            }

            // The newly active profile's values overwrite the configuration only when the active
            // profile changed or applyActive forces it.
            if (data.Active != before || applyActive)
            {
                Apply(config, data.Profiles.Find(p => p.Id == data.Active)!.Values);
                applied = true;
            }

            // applied tells the caller the configuration was changed and needs saving; this method
            // saves only the profile file.
            if (config.ActiveAppearance != data.Active)
            {
                config.ActiveAppearance = data.Active;
                applied = true;
            }

            Save(paths, data);
            return null;
        }
    }

    /// <summary>
    /// Den Stand für die Seite lesen.
    /// </summary>
    public static AppearanceData Read(IApplicationPaths paths, PluginConfiguration config)
    {
        lock (Gate)
        {
            return Migrate(Load(paths), config, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Eine neue Kennung — die Bedienoberfläche sieht sie nie.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
}

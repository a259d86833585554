using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jellyfin.Plugin.BetterJellyfin.Configuration;
using Jellyfin.Plugin.BetterJellyfin.Services;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Jellyfin.Plugin.BetterJellyfin.Api;

public class AppearanceValuesInput
{
    public Dictionary<string, JsonElement>? Values { get; set; }
}

public class AppearanceProfileInput
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    /// <summary>"defaults" oder eine Voreinstellung ("preset:&lt;id&gt;") – sonst kommen die Werte von der aktiven Gestaltung.</summary>
    public string? From { get; set; }

    /// <summary>Gleich zur Sicherung auch anschalten.</summary>
    public bool Activate { get; set; }
}

/// <summary>
/// Mehrere Gestaltungen speichern und umschalten. Statt alles von Hand zurückdrehen zu müssen,
/// tippt man auf einen Eintrag.
/// </summary>
[ApiController]
[Route("BetterJellyfin/Appearance")]
[Authorize(Policy = "RequiresElevation")]
public class AppearanceProfilesController : ControllerBase
{
    private readonly IApplicationPaths _paths;

    public AppearanceProfilesController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    private static Plugin Owner => Plugin.Instance ?? throw new System.InvalidOperationException("Plugin nicht geladen");

    private static object View(AppearanceData d) => new
    {
        active = d.Active,
        default_ = d.Default,
        profiles = d.Profiles.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            description = p.Description,
            builtIn = p.Id == "normal",
            changed = p.Changed,
            // Werte nur für die Kacheln. Die aktive Gestaltung wird live aus der Konfiguration gelesen.
            preview = AppearanceProfiles.Preview(p.Id == d.Active ? AppearanceProfiles.Snapshot(Owner.Configuration) : p.Values)
        }),
        presets = AppearancePresets.All.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            description = p.Description,
            preview = AppearanceProfiles.Preview(AppearancePresets.Values(p))
        })
    };

    /// <summary>Ändert die Speicherdatei und – wenn das auch die gestaltete Seite betrifft – die Gestaltung selbst.</summary>
    private ActionResult<object> Run(System.Func<AppearanceData, string?> change, bool applyActive = false)
    {
        var plugin = Owner;
        var error = AppearanceProfiles.Change(_paths, plugin.Configuration, change, applyActive, out var applied);
        if (error is not null)
            return new { ok = false, error };
        // Die Konfiguration wird nur gespeichert, wenn die Gestaltung tatsächlich angewendet wurde.
        if (applied)
            plugin.SaveConfiguration();
        // The returned view is read again after the change, so the client gets the stored state
        // and not its own request echoed back.
        return new { ok = true, applied, data = View(AppearanceProfiles.Read(_paths, plugin.Configuration)) };
    }

    [HttpGet("Profiles")]
    public ActionResult<object> List()
    {
        return View(AppearanceProfiles.Read(_paths, Owner.Configuration));
    }

    /// <summary>Sichert die aktuelle Gestaltung unter einem Namen.</summary>
    [HttpPost("Profiles")]
    public ActionResult<object> Create([FromBody] AppearanceProfileInput input)
    {
        var name = AppearanceProfiles.CleanName(input.Name);
        // The name is cleaned once outside the delegate; whether it is valid and free is checked
        // against the current data inside it.
        return Run(d =>
        {
            var problem = AppearanceProfiles.NameProblem(d, name);
            if (problem is not null) return problem;
            // The limit of 50 is checked inside the change, against the data that is actually
            // being modified, and not against a value read earlier.
            if (d.Profiles.Count >= AppearanceProfiles.MaxProfiles)
                return "Es gibt schon " + AppearanceProfiles.MaxProfiles + " Profile.";

            AppearancePresets.Preset? preset = null;
            if (input.From?.StartsWith("preset:", System.StringComparison.Ordinal) == true)
                preset = AppearancePresets.Find(input.From[7..]);
            // Only a From value beginning with "preset:" whose id is unknown is rejected here; an
            // unknown plain From value falls through to copying the active profile.
            if (input.From?.StartsWith("preset:", System.StringComparison.Ordinal) == true && preset is null)
                return "Diese Vorlage gibt es nicht.";

            // Precedence: a found preset wins, then "defaults" (a fresh PluginConfiguration
            // snapshot), otherwise a copy of the active profile's values. The copy keeps later
            // edits to the new profile from reaching the active one.
            var values = preset is not null
                ? AppearancePresets.Values(preset)
                : input.From == "defaults"
                    ? AppearanceProfiles.Snapshot(new PluginConfiguration())
                    : new Dictionary<string, JsonElement>(
                        d.Profiles.Find(p => p.Id == d.Active)!.Values, System.StringComparer.Ordinal);
            var profile = new AppearanceProfile
            {
                Id = AppearanceProfiles.NewId(),
                Name = name,
                Description = AppearanceProfiles.CleanDescription(input.Description),
                Values = values,
                Changed = System.DateTime.UtcNow
            };
            d.Profiles.Add(profile);
            if (input.Activate)
                d.Active = profile.Id;
            return null;
        });
    }

    /// <summary>Alle Werte eines Profils – für den Blick in die Einstellungen.</summary>
    [HttpGet("Profiles/{id}")]
    public ActionResult<object> Get([FromRoute] string id)
    {
        var data = AppearanceProfiles.Read(_paths, Owner.Configuration);
        var profile = data.Profiles.Find(p => p.Id == id);
        if (profile is null)
            return NotFound();
        // Die aktive Gestaltung steht live in der Konfiguration; die Datei wird erst beim Schalten nachgezogen.
        var raw = id == data.Active
            ? AppearanceProfiles.Snapshot(Owner.Configuration)
            : profile.Values;
        var values = AppearanceFields.Values(raw);
        return new
        {
            id = profile.Id,
            name = profile.Name,
            activeUsed = id == data.Active,
            values,
            fields = AppearanceFields.All.Select(f => new
            {
                key = f.Key, group = f.Group, label = f.Label, kind = f.Kind,
                options = f.Options, names = f.Names, min = f.Min, max = f.Max
            })
        };
    }

    /// <summary>Die festen Werte eines Profils ändern – samt den Bildern, Farben und Effekten,
    /// die das Menü nie hatte.</summary>
    [HttpPost("Profiles/{id}/Values")]
    public ActionResult<object> SetValues([FromRoute] string id, [FromBody] AppearanceValuesInput input)
    {
        // Geprüft wird vorher: eine einzige falsche Angabe bricht ab, statt die Einträge davor schon zu schreiben.
        var clean = new Dictionary<string, JsonElement>(System.StringComparer.Ordinal);
        // A missing Values object counts as an empty set, so nothing is changed and the call still
        // saves through Run.
        foreach (var (key, value) in input.Values ?? new Dictionary<string, JsonElement>())
        {
            var cleaned = AppearanceFields.Clean(key, value);
            if (cleaned is null)
                return new { ok = false, error = "Ungültiger Wert für „" + (AppearanceFields.Find(key)?.Label ?? key) + "“." };
            clean[key] = cleaned.Value;
        }
        // Angewendet wird nur, wenn es Werte gibt und das Profil gerade aktiv ist.
        return Run(d =>
        {
            var profile = d.Profiles.Find(p => p.Id == id);
            if (profile is null)
                return "Dieses Profil gibt es nicht mehr.";
            // Keys are merged into the profile one by one. Keys that weren't sent keep their
            // stored values.
            foreach (var (key, value) in clean) profile.Values[key] = value;
            profile.Changed = System.DateTime.UtcNow;
            return null;
        }, applyActive: clean.Count > 0 && AppearanceProfiles.Read(_paths, Owner.Configuration).Active == id);
    }

    [HttpPost("Profiles/{id}/Rename")]
    public ActionResult<object> Rename([FromRoute] string id, [FromBody] AppearanceProfileInput input)
    {
        var name = AppearanceProfiles.CleanName(input.Name);
        return Run(d =>
        {
            var profile = d.Profiles.Find(p => p.Id == id);
            if (profile is null)
                return "Dieses Profil gibt es nicht mehr.";
            var problem = AppearanceProfiles.NameProblem(d, name, id);
            if (problem is not null) return problem;
            profile.Name = name;
            // Rename also replaces the description; leaving it out sends null, which is then
            // passed through CleanDescription.
            profile.Description = AppearanceProfiles.CleanDescription(input.Description);
            return null;
        });
    }

    /// <summary>Als neuer Stand weiterarbeiten, ohne das Original anzutasten.</summary>
    [HttpPost("Profiles/{id}/Duplicate")]
    public ActionResult<object> Duplicate([FromRoute] string id, [FromBody] AppearanceProfileInput input)
    {
        return Run(d =>
        {
            var profile = d.Profiles.Find(p => p.Id == id);
            if (profile is null)
                return "Dieses Profil gibt es nicht mehr.";
            if (d.Profiles.Count >= AppearanceProfiles.MaxProfiles)
                return "Es gibt schon " + AppearanceProfiles.MaxProfiles + " Profile.";

            var name = AppearanceProfiles.CleanName(input.Name);
            // An empty name after cleaning means an automatic copy name is chosen. A name the
            // caller gives must be free, or the call fails.
            if (name.Length == 0)
            {
                name = AppearanceProfiles.CleanName(profile.Name + " (Kopie)");
                var number = 2;
                // The suffix counts up from 2 until the name is free. For example, if "Abend
                // (Kopie)" is already taken, the next try is "Abend (Kopie 2)". When CleanName would
                // cut off the suffix, the original name is shortened so the suffix stays, and the
                // loop only ends when NameProblem returns null.
                while (AppearanceProfiles.NameProblem(d, name) is not null)
                {
                    var suffix = " (Kopie " + (number++) + ")";
                    var stem = profile.Name[..Math.Min(profile.Name.Length, AppearanceProfiles.MaxName - suffix.Length)];
                    name = AppearanceProfiles.CleanName(stem + suffix);
                }
            }
            else
            {
                var problem = AppearanceProfiles.NameProblem(d, name);
                if (problem is not null) return problem;
            }

            d.Profiles.Add(new AppearanceProfile
            {
                Id = AppearanceProfiles.NewId(),
                Name = name,
                Description = profile.Description,
                Values = new Dictionary<string, JsonElement>(profile.Values, System.StringComparer.Ordinal),
                Changed = System.DateTime.UtcNow
            });
            return null;
        });
    }

    /// <summary>Weg – aber 'Normal' bleibt, sonst ließe sich die Gestaltung ganz auf die feste Voreinstellung werfen.</summary>
    [HttpPost("Profiles/{id}/Delete")]
    public ActionResult<object> Delete([FromRoute] string id)
    {
        return Run(d =>
        {
            // "normal" can never be removed, so Default and Active always have a profile to fall
            // back to.
            if (id == "normal")
                return "„Normal“ bleibt immer erhalten.";
            if (d.Profiles.RemoveAll(p => p.Id == id) == 0)
                return "Dieses Profil gibt es nicht mehr.";
            // Default moves back to "normal" before Active falls back to Default. This order means
            // a deleted profile that was both active and default ends up at "normal", not at the
            // removed id.
            if (d.Default == id) d.Default = "normal";
            if (d.Active == id) d.Active = d.Default;
            return null;
        });
    }

    [HttpPost("Profiles/{id}/Activate")]
    public ActionResult<object> Activate([FromRoute] string id)
    {
        return Run(d =>
        {
            if (!d.Profiles.Exists(p => p.Id == id))
                return "Dieses Profil gibt es nicht mehr.";
            d.Active = id;
            return null;
        });
    }

    [HttpPost("Profiles/{id}/Default")]
    public ActionResult<object> SetDefault([FromRoute] string id)
    {
        return Run(d =>
        {
            if (!d.Profiles.Exists(p => p.Id == id))
                return "Dieses Profil gibt es nicht mehr.";
            d.Default = id;
            return null;
        });
    }
}

using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>
/// Makes a JSON response reflect what a profile is allowed to show.
/// Works on the JSON tree rather than on the server's typed objects.
/// </summary>
public static class TempFilter
{
    private static string? IdOf(JsonObject o)
    {
        // Both PascalCase and camelCase keys are tried, since responses can use either casing.
        foreach (var key in new[] { "Id", "id", "ItemId", "itemId" })
        {
            if (o.TryGetPropertyValue(key, out var node)
                && node is JsonValue v
                && v.TryGetValue<string>(out var value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Removes every item a profile may not show, wherever the response
    /// carries one: the item list, the home-screen rows and the search result.
    /// TotalRecordCount is adjusted so paging on the client does not over-fetch.
    /// </summary>
    public static void Apply(JsonNode? node, Func<string, bool> allowed)
    {
        if (node is JsonArray array)
        {
            Trim(array, allowed);
            return;
        }
        if (node is not JsonObject obj)
        {
            return;
        }
        // Snapshot: Trim may remove entries and that must not disturb the walk.
        foreach (var (_, child) in obj.ToList())
        {
            if (child is JsonArray list)
            {
                // Only arrays directly under an object adjust that object's total; an array at the
                // root has no total to fix.
                var removed = Trim(list, allowed);
                if (removed > 0)
                {
                    AdjustTotal(obj, removed);
                }
            }
            else
            {
                Apply(child, allowed);
            }
        }
    }

    private static int Trim(JsonArray array, Func<string, bool> allowed)
    {
        var removed = 0;
        // Walking backwards keeps the indices of entries not yet visited valid after RemoveAt.
        for (var i = array.Count - 1; i >= 0; i--)
        {
            // Entries with no readable string id are kept and only searched for nested items.
            if (array[i] is JsonObject item && IdOf(item) is { } id)
            {
                if (!allowed(id))
                {
                    array.RemoveAt(i);
                    removed++;
                    continue;
                }
            }
            Apply(array[i], allowed);
        }
        return removed;
    }

    private static void AdjustTotal(JsonObject obj, int removed)
    {
        foreach (var key in new[] { "TotalRecordCount", "totalRecordCount" })
        {
            if (obj.TryGetPropertyValue(key, out var node)
                && node is JsonValue v
                && v.TryGetValue<int>(out var total))
            {
                // Clamped at zero so removals never make the total negative.
                obj[key] = Math.Max(0, total - removed);
            }
        }
    }
}

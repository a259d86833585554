using System;
using System.Linq;
using System.Text.Json.Nodes;

namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Profile independent, pure reduction of the item lists: the caller passes an "is this allowed"
/// check per item id. Reduces item arrays in JSON (the search result <c>{ Items, TotalRecordCount }</c> and plain lists)
/// and corrects the total, so nothing forbidden shows up for temporary users.</summary>
public static class TempFilter
{
    /// <summary>Id property in the Jellyfin JSON, regardless of the naming policy the response uses.</summary>
    private static string? IdOf(JsonObject o)
    {
        // The first key with a string value wins. An object whose id is not a string has no id
        // here and is kept.
        foreach (var key in new[] { "Id", "id", "ItemId", "itemId" })
        {
            if (o.TryGetPropertyValue(key, out var node) && node is JsonValue v && v.TryGetValue<string>(out var id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>Removes every forbidden item from item arrays (anywhere in the document) and adjusts
    /// the total beside them.</summary>
    public static void Apply(JsonNode? node, Func<string, bool> allowed)
    {
        // Plain values and null are left untouched.
        switch (node)
        {
            case JsonArray array:
                Trim(array, allowed);
                break;
            case JsonObject obj:
                // This loops over a snapshot because AdjustTotal writes into obj during the loop.
                foreach (var (key, child) in obj.ToList())
                {
                    if (child is JsonArray array)
                    {
                        var removed = Trim(array, allowed);
                        if (removed > 0)
                        {
                            // Only the object holding the trimmed array gets its total corrected:
                            // dropping 3 items with TotalRecordCount 57 gives 54.
                            AdjustTotal(obj, removed);
                        }
                    }
                    else
                    {
                        Apply(child, allowed);
                    }
                }

                break;
        }
    }

    /// <summary>Nested items are filtered the same way.</summary>
    private static int Trim(JsonArray array, Func<string, bool> allowed)
    {
        var removed = 0;
        // Going from back to front keeps RemoveAt from shifting items not yet visited.
        for (var i = array.Count - 1; i >= 0; i--)
        {
            if (array[i] is JsonObject o)
            {
                var id = IdOf(o);
                if (id is not null && !allowed(id))
                {
                    array.RemoveAt(i);
                    removed++;
                    continue;
                }
            }

            // Kept elements are searched for nested arrays too. Removals there correct their own
            // object's total, not this one.
            Apply(array[i], allowed);
        }

        return removed;
    }

    private static void AdjustTotal(JsonObject obj, int removed)
    {
        foreach (var key in new[] { "TotalRecordCount", "totalRecordCount" })
        {
            if (obj.TryGetPropertyValue(key, out var node) && node is JsonValue v && v.TryGetValue<int>(out var total))
            {
                // The total is clamped at 0, and both spellings are adjusted if both are present.
                obj[key] = Math.Max(0, total - removed);
            }
        }
    }
}

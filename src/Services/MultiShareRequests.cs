namespace Jellyfin.Plugin.BetterJellyfin.Services;

/// <summary>Die Bitten einer gekoppelten Instanz um Freigaben: anlegen und entscheiden.</summary>
public static class MultiShareRequests
{
    /// <summary>So viele Bitten dürfen je Instanz offen sein.</summary>
    public const int MaxPending = 20;

    /// <summary>Legt eine Bitte an; false, wenn schon zu viele offen sind oder dieselbe schon wartet.</summary>
    public static bool Add(MultiInstance peer, string kind, string target, string title, string? note, DateTime now)
    {
        var pending = peer.ShareRequests.Where(r => r.Status == "pending").ToList();
        if (pending.Count >= MaxPending || pending.Exists(r => r.Kind == kind && r.Target == target))
        {
            return false;
        }

        var text = (note ?? string.Empty).Trim();
        peer.ShareRequests.Add(new MultiShareRequest
        {
            Kind = kind,
            Target = target,
            Title = title,
            Note = text.Length > 500 ? text[..500] : text,
            At = now,
        });
        // Entschiedene Bitten bleiben als Verlauf, die ältesten fallen über 100 hinaus weg.
        peer.ShareRequests = peer.ShareRequests.OrderByDescending(r => r.At).Take(100).ToList();
        return true;
    }

    /// <summary>Nimmt eine offene Bitte an (und gibt frei) oder lehnt sie ab; ein Fehlertext oder null.</summary>
    public static string? Decide(MultiInstance peer, string id, bool approve, IReadOnlyCollection<string> libraries, DateTime now)
    {
        var request = peer.ShareRequests.Find(r => r.Id == id && r.Status == "pending");
        if (request == null)
        {
            return "Diese Anfrage gibt es nicht mehr.";
        }

        if (approve)
        {
            switch (request.Kind)
            {
                case "library":
                    if (!libraries.Contains(request.Target, StringComparer.OrdinalIgnoreCase))
                    {
                        return "Diese Bibliothek gibt es nicht mehr.";
                    }

                    if (!peer.ShareOut.Contains(request.Target, StringComparer.OrdinalIgnoreCase))
                    {
                        peer.ShareOut.Add(request.Target);
                    }

                    break;
                case "feature":
                    if (!peer.ShareFeatures.Contains(request.Target, StringComparer.Ordinal))
                    {
                        peer.ShareFeatures.Add(request.Target);
                    }

                    break;
                case "livetv":
                    peer.ShareLiveTv = true;
                    break;
                case "stats":
                    peer.ShareStats = true;
                    break;
                default:
                    return "Unbekannte Art der Anfrage.";
            }
        }

        request.Status = approve ? "approved" : "rejected";
        request.DecidedAt = now;
        return null;
    }
}

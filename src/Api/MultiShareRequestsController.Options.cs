using Jellyfin.Plugin.BetterJellyfin.Services;

namespace Jellyfin.Plugin.BetterJellyfin.Api
{
    /// <summary>Etwas, worum die Gegenstelle bitten kann.</summary>
    public class MultiShareOption
    {
        public string Kind { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>Die Bitte um eine Freigabe.</summary>
    public class MultiShareAskInput
    {
        public string? Kind { get; set; }
        public string? Target { get; set; }
        public string? Note { get; set; }
    }

    public class MultiShareDecideInput
    {
        public bool Approve { get; set; }
    }

    public class MultiShareAllowInput
    {
        public bool Allow { get; set; }
    }

    public partial class MultiShareRequestsController
    {
        /// <summary>Die eigenen Bibliotheken (ohne die Spiegelschicht), die Funktionen, Live-TV und die
        /// Statistik, soweit sie der Gegenstelle noch nicht freigegeben und nicht gesperrt sind.</summary>
        private List<MultiShareOption> Options(MultiInstance peer)
        {
            var d = MultiStore.Read(_paths);
            var root = MultiCatalogStore.MirrorRoot(_paths);
            var options = _library.GetVirtualFolders()
                .Where(f => !peer.ShareOut.Contains(f.ItemId, StringComparer.OrdinalIgnoreCase) && !f.Locations.Any(l => MultiMapping.InsideFolder(l, root)))
                .Select(f => new MultiShareOption { Kind = "library", Target = f.ItemId, Title = f.Name })
                .ToList();
            var usable = MultiWishRules.Usable(MultiFeatures.Local(_paths));
            options.AddRange(MultiWishRules.Shareable
                .Where(f => usable.Contains(f) && !peer.ShareFeatures.Contains(f) && !d.BlockFeatures.Contains(f))
                .Select(f => new MultiShareOption { Kind = "feature", Target = f, Title = f == MultiWishRules.Wishlist ? "Wunschliste" : "Downloads" }));
            if (!peer.ShareLiveTv && _live.Own().Count > 0)
            {
                options.Add(new MultiShareOption { Kind = "livetv", Title = "Live-TV" });
            }

            if (!peer.ShareStats)
            {
                options.Add(new MultiShareOption { Kind = "stats", Title = "Statistik" });
            }

            return options;
        }
    }
}

/*
 * Plain data shapes for multi-server profiles. They cover library entries with id, name and type,
 * a variant that adds an owner and a list of library ids, and a variant that adds an image
 * library. They also cover volume capacity figures, server counts and profile images. They hold no
 * logic: every string defaults to empty and every list to an empty list, so a new object has no
 * null strings or collections.
 */
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Library;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    public class MultiMergedLibrary
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }

    /// <summary>
    /// Libraries holds plain strings, kept separately from the inherited Id, Name and Type.
    /// </summary>
    public class MultiJoinedLibrary : MultiMergedLibrary
    {
        public string Owner { get; set; } = string.Empty;
        public List<string> Libraries { get; set; } = [];
    }

    public class MultiMergedOffer : MultiMergedLibrary
    {
        public string ImageLibrary { get; set; } = string.Empty;
    }

    public class MultiVolume
    {
        public string Label { get; set; } = string.Empty;
        public long Total { get; set; }
        public long Free { get; set; }
    }

    public class MultiServerStats
    {
        public int Movies { get; set; }
        public int Series { get; set; }
        public int Episodes { get; set; }
        public int Users { get; set; }
        public int Playing { get; set; }
        public List<MultiVolume> Volumes { get; set; } = [];
    }

    public class MultiProfileImage
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }

    public class MultiProfileData
    {
        public string Name { get; set; } = string.Empty;
        public string Logo { get; set; } = string.Empty;
        public List<string> LogoColors { get; set; } = [];
        public List<MultiProfileImage> Images { get; set; } = [];
        /// <summary>
        /// Stats is the one nullable member, so readers must check it before reading counts or
        /// volumes.
        /// </summary>
        public MultiServerStats? Stats { get; set; }
    }
}

using System;
using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Combined Seerr detail for one media id.
    /// </summary>
    public sealed record SeerrTitle
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeerrTitle"/> class.
        /// </summary>
        /// <param name="Info">Main details.</param>
        /// <param name="Seasons">Per season state list.</param>
        /// <param name="Progress">Download progress if any.</param>
        public SeerrTitle(SeerrInfo Info, List<SeerrSeason> Seasons, SeerrProgress Progress)
        {
            // Nothing here checks Info for null, so consumers must not assume it is set.
            this.Info = Info;
            // The season list is held by reference, so equality between two titles needs the very
            // same list instance.
            this.Seasons = Seasons;
            // Progress may be null when nothing is downloading.
            this.Progress = Progress;
        }

        /// <summary>Gets the main details.</summary>
        public SeerrInfo Info { get; init; }

        /// <summary>Gets the per season state list.</summary>
        public List<SeerrSeason> Seasons { get; init; }

        /// <summary>Gets the download progress if any.</summary>
        public SeerrProgress Progress { get; init; }

        /// <summary>
        /// Splits the record into its parts.
        /// </summary>
        public void Deconstruct(out SeerrInfo Info, out List<SeerrSeason> Seasons, out SeerrProgress Progress)
        {
            // Deconstruction hands out the same season list, not a copy.
            Info = this.Info;
            Seasons = this.Seasons;
            Progress = this.Progress;
        }
    }
}

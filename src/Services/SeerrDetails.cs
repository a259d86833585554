using System.Collections.Generic;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Extended metadata for a movie or series.
    /// </summary>
    public sealed record SeerrDetails
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeerrDetails"/> class.
        /// </summary>
        /// <param name="Tagline">Marketing tagline.</param>
        /// <param name="Rating">Community rating.</param>
        /// <param name="Runtime">Minutes.</param>
        /// <param name="Released">Release date string.</param>
        /// <param name="Status">Release status such as Released or Returning Series.</param>
        /// <param name="Genres">Genre names.</param>
        /// <param name="Creators">Director or creator names.</param>
        /// <param name="Studios">Studio names.</param>
        /// <param name="Cast">Top cast names.</param>
        /// <param name="Seasons">Season count when known.</param>
        /// <param name="Episodes">Episode count when known.</param>
        public SeerrDetails(
            string Tagline,
            double? Rating,
            int? Runtime,
            string Released,
            string Status,
            List<string> Genres,
            List<string> Creators,
            List<string> Studios,
            List<string> Cast,
            int? Seasons,
            int? Episodes)
        {
            // Lists are stored by reference, not copied, so later changes by the caller show
            // through this record and its deconstructed parts.
            this.Tagline = Tagline;
            // Rating and runtime stay nullable so a missing value is not shown as zero.
            this.Rating = Rating;
            this.Runtime = Runtime;
            this.Released = Released;
            this.Status = Status;
            // Record equality compares these lists by reference, so two records with identical
            // names in separate lists are never equal.
            this.Genres = Genres;
            this.Creators = Creators;
            this.Studios = Studios;
            this.Cast = Cast;
            // Null means the count is unknown, which is different from zero; movies would normally
            // leave both counts null.
            this.Seasons = Seasons;
            this.Episodes = Episodes;
        }

        /// <summary>Gets the marketing tagline.</summary>
        public string Tagline { get; init; }

        /// <summary>Gets the community rating.</summary>
        public double? Rating { get; init; }

        /// <summary>Gets the runtime in minutes.</summary>
        public int? Runtime { get; init; }

        /// <summary>Gets the release date string.</summary>
        public string Released { get; init; }

        /// <summary>Gets the release status.</summary>
        public string Status { get; init; }

        /// <summary>Gets the genre names.</summary>
        public List<string> Genres { get; init; }

        /// <summary>Gets the director or creator names.</summary>
        public List<string> Creators { get; init; }

        /// <summary>Gets the studio names.</summary>
        public List<string> Studios { get; init; }

        /// <summary>Gets the top cast names.</summary>
        public List<string> Cast { get; init; }

        /// <summary>Gets the season count when known.</summary>
        public int? Seasons { get; init; }

        /// <summary>Gets the episode count when known.</summary>
        public int? Episodes { get; init; }

        /// <summary>
        /// Splits the record into its parts.
        /// </summary>
        public void Deconstruct(
            out string Tagline,
            out double? Rating,
            out int? Runtime,
            out string Released,
            out string Status,
            out List<string> Genres,
            out List<string> Creators,
            out List<string> Studios,
            out List<string> Cast,
            out int? Seasons,
            out int? Episodes)
        {
            // Out parameters follow constructor order, so a positional pattern or tuple
            // deconstruction must list all eleven parts in this same order.
            Tagline = this.Tagline;
            Rating = this.Rating;
            Runtime = this.Runtime;
            Released = this.Released;
            Status = this.Status;
            // The same list instances leave the record here, and mutating them changes this
            // record's state too.
            Genres = this.Genres;
            Creators = this.Creators;
            Studios = this.Studios;
            Cast = this.Cast;
            Seasons = this.Seasons;
            Episodes = this.Episodes;
        }
    }
}

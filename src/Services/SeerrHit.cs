namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Compact media card for trending and popular strips.
    /// </summary>
    public sealed record SeerrHit
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeerrHit"/> class.
        /// </summary>
        /// <param name="Kind">Movie or tv.</param>
        /// <param name="Tmdb">TMDB id string.</param>
        /// <param name="Title">Display title.</param>
        /// <param name="Year">Release year.</param>
        /// <param name="PosterPath">Relative poster path.</param>
        /// <param name="Overview">Short overview.</param>
        /// <param name="State">Downloaded, Pending, or None.</param>
        public SeerrHit(
            string Kind,
            string Tmdb,
            string Title,
            int? Year,
            string PosterPath,
            string Overview,
            string State)
        {
            // Kind, Tmdb and State are free strings; no check limits them to the documented
            // values, so callers must compare the exact text.
            this.Kind = Kind;
            // The TMDB id is kept as a string, so "42" and "042" compare unequal.
            this.Tmdb = Tmdb;
            this.Title = Title;
            // Year is nullable so that an unknown release year stays distinct from zero.
            this.Year = Year;
            // The poster path is relative; an image base must be prefixed before it can be loaded.
            this.PosterPath = PosterPath;
            this.Overview = Overview;
            // Equality is ordinal on all seven strings, so a card whose state changes from Pending
            // to Downloaded no longer equals the earlier card.
            this.State = State;
        }

        /// <summary>Gets the kind, movie or tv.</summary>
        public string Kind { get; init; }

        /// <summary>Gets the TMDB id string.</summary>
        public string Tmdb { get; init; }

        /// <summary>Gets the display title.</summary>
        public string Title { get; init; }

        /// <summary>Gets the release year.</summary>
        public int? Year { get; init; }

        /// <summary>Gets the relative poster path.</summary>
        public string PosterPath { get; init; }

        /// <summary>Gets the short overview.</summary>
        public string Overview { get; init; }

        /// <summary>Gets the state.</summary>
        public string State { get; init; }

        /// <summary>
        /// Splits the record into its parts.
        /// </summary>
        public void Deconstruct(
            out string Kind,
            out string Tmdb,
            out string Title,
            out int? Year,
            out string PosterPath,
            out string Overview,
            out string State)
        {
            // Out order mirrors the constructor, as positional patterns require.
            Kind = this.Kind;
            Tmdb = this.Tmdb;
            Title = this.Title;
            Year = this.Year;
            PosterPath = this.PosterPath;
            Overview = this.Overview;
            State = this.State;
        }
    }
}

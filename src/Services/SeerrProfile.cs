namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Quality profile exposed by radarr or sonarr.
    /// </summary>
    public sealed record SeerrProfile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeerrProfile"/> class.
        /// </summary>
        /// <param name="Id">Profile id.</param>
        /// <param name="Name">Profile name.</param>
        public SeerrProfile(int Id, string Name)
        {
            // The Id and Name are stored as given; no uniqueness or range is enforced here.
            this.Id = Id;
            // Equality needs both values to match, so the same Id with a renamed profile compares
            // unequal.
            this.Name = Name;
        }

        /// <summary>Gets the profile id.</summary>
        public int Id { get; init; }

        /// <summary>Gets the profile name.</summary>
        public string Name { get; init; }

        /// <summary>
        /// Splits the record into its parts.
        /// </summary>
        public void Deconstruct(out int Id, out string Name)
        {
            // Order matches the constructor for tuple-style deconstruction.
            Id = this.Id;
            Name = this.Name;
        }
    }
}

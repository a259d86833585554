using System;

namespace Jellyfin.Plugin.BetterJellyfin.Services
{
    /// <summary>
    /// Download progress reported by Seerr.
    /// </summary>
    public sealed record SeerrProgress
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SeerrProgress"/> class.
        /// </summary>
        /// <param name="Percent">Completion as a 0 to 100 value.</param>
        /// <param name="Eta">Estimated completion time when known.</param>
        /// <param name="Count">Matching download entries.</param>
        public SeerrProgress(double Percent, DateTime? Eta, int Count)
        {
            // Percent is meant to run from 0 to 100, not 0 to 1, though nothing here clamps or
            // checks it.
            this.Percent = Percent;
            this.Eta = Eta;
            // Count is the number of matching download entries; zero means nothing matched, while
            // Percent may still hold a value.
            this.Count = Count;
        }

        /// <summary>Gets the completion as a 0 to 100 value.</summary>
        public double Percent { get; init; }

        /// <summary>Gets the estimated completion time when known.</summary>
        public DateTime? Eta { get; init; }

        /// <summary>Gets the number of matching download entries.</summary>
        public int Count { get; init; }

        /// <summary>
        /// Splits the record into its parts.
        /// </summary>
        public void Deconstruct(out double Percent, out DateTime? Eta, out int Count)
        {
            // Order matches the constructor so positional patterns line up with it.
            Percent = this.Percent;
            Eta = this.Eta;
            Count = this.Count;
        }
    }
}

namespace DordaNia.Core.Models
{
    /// <summary>
    /// One row per advertisement play; BlockId is null when the ad was not played as part of a
    /// block.
    /// </summary>
    public class PlaybackLog
    {
        public int Id { get; set; }
        public int AdvertisementId { get; set; }
        /// <summary>
        /// Nullable because ads can be played outside any commercial block.
        /// </summary>
        public int? BlockId { get; set; }

        /// <summary>
        /// When the ad was played. Stored as UTC internally.
        /// Use <see cref="Helpers.ClockHelper"/> when reading for display;
        /// use <c>.ToUniversalTime()</c> when writing to database.
        /// </summary>
        public DateTime PlayedAt { get; set; } = DateTime.UtcNow;

        // Navigation properties
        public Advertisement Ad { get; set; } = null!;
    }
}

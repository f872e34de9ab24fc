namespace DordaNia.Core.Models
{
    // ─────────────────────────────────────────────────────────────────────────
    // BlockItem — ordered reference to one Advertisement inside a CommercialBlock
    //
    // Stores the ad position within the block so the block can replay its
    // advertisements in the correct sequence.
    // ─────────────────────────────────────────────────────────────────────────
    public class BlockItem
    {
        public int Id { get; set; }
        public int BlockId { get; set; }
        public int AdvertisementId { get; set; }
        /// <summary>
        /// Position orders ads within one block, for example 1, 2, 3 play in that order unless the
        /// block's ShuffleAds is set.
        /// </summary>
        public int Position { get; set; } // 1-based order within the block

        // Navigation properties
        public CommercialBlock Block { get; set; } = null!;
        /// <summary>
        /// Ad and Block are non-null only after the ORM loads them; null! just silences the
        /// nullable warning.
        /// </summary>
        public Advertisement Ad { get; set; } = null!;
    }
}

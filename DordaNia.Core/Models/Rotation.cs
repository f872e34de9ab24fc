/*
 * Names a rotation with artist and song separation limits and a collection of elements.
 */
namespace DordaNia.Core.Models
{
    public class Rotation
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Defaults: 2 hours and 6 songs between the same artist, 24 hours between the same song.
        /// </summary>
        public int MinHoursBetweenSameArtist { get; set; } = 2;
        public int MinHoursBetweenSameSong { get; set; } = 24;
        public int MinSongsBetweenSameArtist { get; set; } = 6;

        // Navigation
        public ICollection<RotationElement> Elements { get; set; } = new List<RotationElement>();
    }
}

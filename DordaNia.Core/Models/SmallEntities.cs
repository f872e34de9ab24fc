/*
 * Small storage entities: a forced day that may point at a rotation, an ordered playlist entry
 * that references a track, and cartwall categories with positioned slots that hold a label and an
 * audio file path.
 */
namespace DordaNia.Core.Models
{
    public class ForcedDay
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        public int? RotationId { get; set; }
        public string Notes { get; set; } = string.Empty;
    }

    public class PlaylistItem
    {
        public int Id { get; set; }
        public int PlaylistId { get; set; }
        public int Position { get; set; }
        public int TrackId { get; set; }
        /// <summary>
        /// Initialised with null! to silence the nullable warning, so it is null until something
        /// assigns it.
        /// </summary>
        public Track Track { get; set; } = null!;
    }

    public class CartwallCategory
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class CartwallSlot
    {
        public int Id { get; set; }
        public int CategoryId { get; set; }
        public int Position { get; set; }
        public string Label { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
    }
}

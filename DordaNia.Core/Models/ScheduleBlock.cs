/*
 * Describes one day-of-week window from StartTime to EndTime with a block type, an optional
 * category and rotation, a priority and an active flag.
 */
namespace DordaNia.Core.Models
{
    public class ScheduleBlock
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public DayOfWeek DayOfWeek { get; set; }
        public TimeOnly StartTime { get; set; }
        public TimeOnly EndTime { get; set; }
        public BlockType Type { get; set; }
        public int? CategoryId { get; set; }
        public Category? Category { get; set; }
        /// <summary>
        /// Default counts are 2 ads and 4 tracks per rotation.
        /// </summary>
        public int AdsPerRotation { get; set; } = 2;   // ads
        public int TracksPerRotation { get; set; } = 4;
        public int Priority { get; set; }
        public bool IsActive { get; set; } = true;
        public int? RotationId { get; set; }
        public Rotation? Rotation { get; set; }
    }
}

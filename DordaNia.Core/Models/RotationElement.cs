/*
 * One element of a Rotation, linked by RotationId, carrying a Position, an element type, an
 * optional category, and a file path with label.
 */
namespace DordaNia.Core.Models
{
    public class RotationElement
    {
        public int Id { get; set; }
        public int RotationId { get; set; }
        public int Position { get; set; }
        public RotationElementType ElementType { get; set; }
        public int? CategoryId { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;

        // Navigation
        public Rotation Rotation { get; set; } = null!;
        public Category? Category { get; set; }
    }
}

namespace DordaNia.Core.Models
{
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public CategoryType Type { get; set; }
        /// <summary>Hex colour such as "#1E88E5".</summary>
        public string Color { get; set; } = "#1E88E5";
        public int? ParentCategoryId { get; set; }
        public Category? ParentCategory { get; set; }
        public ICollection<Category> SubCategories { get; set; } = new List<Category>();

        /// <summary>Every IntroSweeperEvery-th track of this category gets a sweeper from IntroSweeperCategoryId.</summary>
        public bool IntroSweeperEnabled { get; set; }
        public int? IntroSweeperCategoryId { get; set; }
        public int IntroSweeperEvery { get; set; } = 3;
    }
}

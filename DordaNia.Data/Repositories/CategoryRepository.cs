/*
 * Reads and writes categories, opening a fresh database context for each call so that no entity
 * stays tracked between calls. The roots query loads three nested levels of subcategories. The
 * descendant lookup loads every id and parent pair once and walks the tree in memory, breadth
 * first.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class CategoryRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<Category>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.Categories.OrderBy(c => c.Name).ToListAsync();
    }

    public async Task<List<Category>> GetRootsWithChildrenAsync()
    {
        using var ctx = Ctx();
        // Only three levels below each root are loaded, so subcategories deeper than that come
        // back unpopulated.
        return await ctx.Categories
            .Where(c => c.ParentCategoryId == null)
            .Include(c => c.SubCategories)
                .ThenInclude(c => c.SubCategories)
                    .ThenInclude(c => c.SubCategories)
            .OrderBy(c => c.Type)
            .ThenBy(c => c.Name)
            .ToListAsync();
    }

    public async Task<List<int>> GetAllDescendantIdsAsync(int rootId)
    {
        using var ctx = Ctx();
        // Only Id and ParentCategoryId are fetched, so the whole walk below costs one query.
        var all = await ctx.Categories
            .Select(c => new { c.Id, c.ParentCategoryId })
            .ToListAsync();

        var result = new List<int>();
        var queue = new Queue<int>();
        queue.Enqueue(rootId);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            // The result always starts with rootId, even when no category has that id. For
            // example, root 1 with children 2 and 3 (in that load order) and child 4 under 2
            // yields [1,2,3,4].
            result.Add(id);
            foreach (var child in all.Where(x => x.ParentCategoryId == id))
                queue.Enqueue(child.Id);
        }
        return result;
    }

    public async Task<Dictionary<int, int>> GetTrackCountsAsync()
    {
        using var ctx = Ctx();
        // Categories without tracks get no entry, so callers must treat a missing key as zero.
        return await ctx.Tracks
            .GroupBy(t => t.CategoryId)
            .Select(g => new { CategoryId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.CategoryId, x => x.Count);
    }

    public async Task<Category?> GetByIdAsync(int id)
    {
        using var ctx = Ctx();
        return await ctx.Categories.FindAsync(id);
    }

    public async Task AddAsync(Category category)
    {
        using var ctx = Ctx();
        ctx.Categories.Add(category);
        await ctx.SaveChangesAsync();
    }

    public async Task UpdateAsync(Category category)
    {
        using var ctx = Ctx();
        // Update attaches the detached entity and marks all of its properties modified.
        ctx.Categories.Update(category);
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var c = await ctx.Categories.FindAsync(id);
        // An unknown id is ignored without error.
        if (c != null) { ctx.Categories.Remove(c); await ctx.SaveChangesAsync(); }
    }
}

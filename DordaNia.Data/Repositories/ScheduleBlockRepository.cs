/*
 * Reads and writes weekly schedule blocks through Entity Framework Core. Each method opens its own
 * context from AppDbContext.CreateDefault and disposes it on return, so methods share no tracked
 * state and return detached entities. CopyDayToAsync is built from the other public methods, so
 * each of its deletes and inserts commits on its own.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class ScheduleBlockRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<ScheduleBlock>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.ScheduleBlocks
            .OrderBy(b => b.DayOfWeek).ThenBy(b => b.StartTime)
            .ToListAsync();
    }

    public async Task<List<ScheduleBlock>> GetByDayAsync(DayOfWeek day)
    {
        using var ctx = Ctx();
        return await ctx.ScheduleBlocks
            .Where(b => b.DayOfWeek == day)
            .OrderBy(b => b.StartTime)
            .ToListAsync();
    }

    public async Task<ScheduleBlock?> GetByIdAsync(int id)
    {
        using var ctx = Ctx();
        return await ctx.ScheduleBlocks.FindAsync(id);
    }

    public async Task<int> AddAsync(ScheduleBlock block)
    {
        using var ctx = Ctx();
        ctx.ScheduleBlocks.Add(block);
        await ctx.SaveChangesAsync();
        // Id is read after SaveChangesAsync because that is when EF fills a store-generated key.
        return block.Id;
    }

    public async Task UpdateAsync(ScheduleBlock block)
    {
        using var ctx = Ctx();
        // Update attaches the detached block and marks every column as modified.
        ctx.ScheduleBlocks.Update(block);
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var block = await ctx.ScheduleBlocks.FindAsync(id);
        // An unknown id is ignored without error.
        if (block != null) { ctx.ScheduleBlocks.Remove(block); await ctx.SaveChangesAsync(); }
    }

    public async Task<ScheduleBlock?> GetActiveBlockAsync(DayOfWeek day, TimeOnly time)
    {
        using var ctx = Ctx();
        // The time window is half-open: a block from 08:00 to 10:00 matches 08:00 but not 10:00.
        // Among overlapping blocks the highest Priority wins, and ties have no defined order.
        return await ctx.ScheduleBlocks
            .Include(b => b.Rotation)
                .ThenInclude(r => r!.Elements.OrderBy(e => e.Position))
                .ThenInclude(e => e.Category)
                .ThenInclude(c => c!.ParentCategory)
            .Where(b => b.DayOfWeek == day && b.IsActive && b.StartTime <= time && b.EndTime > time)
            .OrderByDescending(b => b.Priority)
            .FirstOrDefaultAsync();
    }

    /// <summary>Replica la programación de <paramref name="sourceDay"/> a los días indicados, sobreescribiendo.</summary>
    public async Task CopyDayToAsync(DayOfWeek sourceDay, IEnumerable<DayOfWeek> targetDays)
    {
        // The source is read once before the loop, so when sourceDay is also a target its blocks
        // are deleted and then re-added from memory with new ids.
        var source = await GetByDayAsync(sourceDay);
        foreach (var day in targetDays)
        {
            var existing = await GetByDayAsync(day);
            foreach (var e in existing) await DeleteAsync(e.Id);
            foreach (var s in source)
                await AddAsync(new ScheduleBlock
                {
                    Name = s.Name, DayOfWeek = day, StartTime = s.StartTime, EndTime = s.EndTime,
                    Type = s.Type, CategoryId = s.CategoryId, RotationId = s.RotationId,
                    TracksPerRotation = s.TracksPerRotation, AdsPerRotation = s.AdsPerRotation,
                    Priority = s.Priority, IsActive = s.IsActive
                });
        }
    }

    public async Task<Dictionary<DayOfWeek, int>> GetCountsPerDayAsync()
    {
        using var ctx = Ctx();
        // Days with no blocks are missing from the dictionary, not zero.
        return (await ctx.ScheduleBlocks
            .GroupBy(b => b.DayOfWeek)
            .Select(g => new { Day = g.Key, Count = g.Count() })
            .ToListAsync())
            .ToDictionary(x => x.Day, x => x.Count);
    }
}

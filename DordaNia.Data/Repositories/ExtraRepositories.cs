using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

// ── ScheduleBlockRepository ───────────────────────────────────────────────────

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
        return block.Id;
    }

    public async Task UpdateAsync(ScheduleBlock block)
    {
        using var ctx = Ctx();
        ctx.ScheduleBlocks.Update(block);
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var c = await ctx.ScheduleBlocks.FindAsync(id);
        if (c != null) { ctx.ScheduleBlocks.Remove(c); await ctx.SaveChangesAsync(); }
    }

    /// <summary>
    /// Only one block is returned: when several active blocks cover the time, the highest Priority
    /// wins. The start is inclusive and the end exclusive, so a block ending 10:00 and one starting
    /// 10:00 never both match. A block whose EndTime is before its StartTime never matches.
    /// </summary>
    public async Task<ScheduleBlock?> GetActiveBlockAsync(DayOfWeek day, TimeOnly time)
    {
        using var ctx = Ctx();
        return await ctx.ScheduleBlocks
            .Include(b => b.Rotation)
                .ThenInclude(r => r!.Elements.OrderBy(e => e.Position))
                .ThenInclude(e => e.Category)!
                .ThenInclude(c => c!.ParentCategory)
            .Where(b => b.DayOfWeek == day && b.IsActive && b.StartTime <= time && b.EndTime > time)
            .OrderByDescending(b => b.Priority)
            .FirstOrDefaultAsync();
    }

    /// <summary>Replica la programación de <paramref name="sourceDay"/> a los días indicados, sobreescribiendo.</summary>
    public async Task CopyDayToAsync(DayOfWeek sourceDay, IEnumerable<DayOfWeek> targetDays)
    {
        // Source is read once before any target is cleared, so copying a day onto itself deletes
        // its blocks and re-adds the copies from this list. Each delete and add is its own context
        // and save, so a failure midway leaves a target day partly replaced.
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

    /// <summary>
    /// Days with no blocks have no key in the dictionary, rather than a count of zero.
    /// </summary>
    public async Task<Dictionary<DayOfWeek, int>> GetCountsPerDayAsync()
    {
        using var ctx = Ctx();
        return (await ctx.ScheduleBlocks
            .GroupBy(b => b.DayOfWeek)
            .Select(g => new { Day = g.Key, Count = g.Count() })
            .ToListAsync())
            .ToDictionary(x => x.Day, x => x.Count);
    }
}

// ── TrackPlayLogRepository ────────────────────────────────────────────────────

public class TrackPlayLogRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task LogAsync(TrackPlayLog entry)
    {
        using var ctx = Ctx();
        ctx.TrackPlayLogs.Add(entry);
        await ctx.SaveChangesAsync();
    }

    public async Task<List<TrackPlayLog>> GetLogsAsync(
        DateTime? from = null, DateTime? to = null,
        string? itemType = null, string? search = null,
        int limit = 2000)
    {
        using var ctx = Ctx();
        var q = ctx.TrackPlayLogs.AsQueryable();
        // Bounds are converted to UTC, so PlayedAt is compared as UTC. A DateTime with Unspecified
        // kind is treated as local by ToUniversalTime.
        if (from.HasValue) q = q.Where(l => l.PlayedAt >= from.Value.ToUniversalTime());
        if (to.HasValue)   q = q.Where(l => l.PlayedAt <= to.Value.ToUniversalTime());
        if (!string.IsNullOrWhiteSpace(itemType) && itemType != "Todos")
            q = q.Where(l => l.ItemType == itemType);
        if (!string.IsNullOrWhiteSpace(search))
            q = q.Where(l => l.Title.Contains(search) || l.Artist.Contains(search));
        // Newest first, capped at limit rows (2000 by default), so older matches past the cap are
        // dropped.
        return await q.OrderByDescending(l => l.PlayedAt).Take(limit).ToListAsync();
    }

    public async Task<int> CountAsync(DateTime? from = null, DateTime? to = null)
    {
        using var ctx = Ctx();
        var q = ctx.TrackPlayLogs.AsQueryable();
        if (from.HasValue) q = q.Where(l => l.PlayedAt >= from.Value.ToUniversalTime());
        if (to.HasValue)   q = q.Where(l => l.PlayedAt <= to.Value.ToUniversalTime());
        return await q.CountAsync();
    }

    /// <summary>Elimina logs más antiguos de N días para mantener la BD ligera.</summary>
    public async Task DeleteOlderThanAsync(int days)
    {
        using var ctx = Ctx();
        // With days = 0 every entry older than now is removed. A negative value puts the cutoff in
        // the future.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // Matching rows are loaded and tracked before removal, so a large purge holds them all in
        // memory until the save.
        ctx.TrackPlayLogs.RemoveRange(ctx.TrackPlayLogs.Where(l => l.PlayedAt < cutoff));
        await ctx.SaveChangesAsync();
    }
}

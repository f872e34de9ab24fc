using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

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

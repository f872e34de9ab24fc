/*
 * Records each ad play and reads plays back for reporting, opening and disposing a context per
 * call. Both read methods look only at plays of commercial ads and join each log to its ad.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class PlaybackLogRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task LogPlayAsync(int adId, int? blockId = null)
    {
        using var ctx = Ctx();
        ctx.PlaybackLogs.Add(new PlaybackLog
        {
            AdvertisementId = adId,
            BlockId = blockId,
            PlayedAt = DateTime.UtcNow
        });
        await ctx.SaveChangesAsync();
    }

    public async Task<List<PlaybackLog>> GetLogsAsync(string? client = null, DateTime? from = null, DateTime? to = null)
    {
        using var ctx = Ctx();
        var q = ctx.PlaybackLogs.Include(l => l.Ad)
            .Where(l => l.Ad.Category == AdCategory.Commercial);

        // Null, empty or the all-clients label means no client filter is applied.
        if (!string.IsNullOrEmpty(client) && client != "Todos los clientes")
            q = q.Where(l => l.Ad.Client == client);

        // Both bounds are inclusive; ToUniversalTime treats a value whose Kind is Unspecified as
        // local time.
        if (from.HasValue)
            q = q.Where(l => l.PlayedAt >= from.Value.ToUniversalTime());

        if (to.HasValue)
            q = q.Where(l => l.PlayedAt <= to.Value.ToUniversalTime());

        return await q.OrderByDescending(l => l.PlayedAt).ToListAsync();
    }

    public async Task<List<string>> GetLoggedClientsAsync()
    {
        using var ctx = Ctx();
        // Blank client names are left out, and the names come back distinct and sorted
        // alphabetically.
        return await ctx.PlaybackLogs
            .Include(l => l.Ad)
            .Where(l => l.Ad.Category == AdCategory.Commercial && l.Ad.Client != "")
            .Select(l => l.Ad.Client)
            .Distinct()
            .OrderBy(c => c).ToListAsync();
    }
}

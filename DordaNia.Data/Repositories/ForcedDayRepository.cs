/*
 * Stores and looks up forced days through Entity Framework Core. Every method opens its own
 * context and disposes it when the call ends, so no entity stays tracked between calls.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class ForcedDayRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<ForcedDay>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.ForcedDays.OrderBy(d => d.Date).ToListAsync();
    }

    public async Task<ForcedDay?> GetByDateAsync(DateTime date)
    {
        using var ctx = Ctx();
        var dateOnly = date.Date;
        // Compares calendar days only, so a stored 14:30 value matches a lookup at 09:00 on the
        // same day; when several rows share a day, no ordering decides which one comes back.
        return await ctx.ForcedDays.FirstOrDefaultAsync(d => d.Date.Date == dateOnly);
    }

    public async Task<int> AddAsync(ForcedDay day)
    {
        using var ctx = Ctx();
        ctx.ForcedDays.Add(day);
        await ctx.SaveChangesAsync();
        return day.Id;
    }

    public async Task UpdateAsync(ForcedDay day)
    {
        using var ctx = Ctx();
        // Update marks the detached entity as modified, so all of its columns are written.
        ctx.ForcedDays.Update(day);
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var existing = await ctx.ForcedDays.FindAsync(id);
        if (existing != null)
        {
            ctx.ForcedDays.Remove(existing);
            await ctx.SaveChangesAsync();
        }
    }
}

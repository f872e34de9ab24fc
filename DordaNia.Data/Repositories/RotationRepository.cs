/*
 * Stores rotations and their ordered elements, opening a fresh context per call. Settings and
 * elements are saved separately. UpdateMetaAsync copies a fixed set of fields onto the stored row.
 * SaveElementsAsync replaces the whole element list and renumbers the positions.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class RotationRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<Rotation>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.Rotations
            .Include(r => r.Elements.OrderBy(e => e.Position))
                .ThenInclude(e => e.Category)
            .OrderBy(r => r.Name)
            .ToListAsync();
    }

    public async Task<Rotation?> GetByIdAsync(int id)
    {
        using var ctx = Ctx();
        return await ctx.Rotations
            .Include(r => r.Elements.OrderBy(e => e.Position))
                .ThenInclude(e => e.Category)
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    public async Task<int> AddAsync(Rotation rot)
    {
        using var ctx = Ctx();
        ctx.Rotations.Add(rot);
        await ctx.SaveChangesAsync();
        return rot.Id;
    }

    public async Task UpdateMetaAsync(Rotation rot)
    {
        using var ctx = Ctx();
        var existing = await ctx.Rotations.FindAsync(rot.Id);
        // Does nothing if the row no longer exists; only the five fields below are copied, so
        // other columns and the elements keep their stored values.
        if (existing == null) return;
        existing.Name                     = rot.Name;
        existing.Description              = rot.Description;
        existing.MinHoursBetweenSameArtist = rot.MinHoursBetweenSameArtist;
        existing.MinHoursBetweenSameSong   = rot.MinHoursBetweenSameSong;
        existing.MinSongsBetweenSameArtist  = rot.MinSongsBetweenSameArtist;
        await ctx.SaveChangesAsync();
    }

    public async Task SaveElementsAsync(int rotationId, IEnumerable<RotationElement> elements)
    {
        using var ctx = Ctx();
        var existing = await ctx.RotationElements
            .Where(e => e.RotationId == rotationId).ToListAsync();
        // The removals and the inserts go through one SaveChangesAsync; positions restart at 0 in
        // enumeration order and overwrite any values the caller set.
        ctx.RotationElements.RemoveRange(existing);
        int pos = 0;
        foreach (var el in elements)
        {
            // Changes the caller's element objects in place, and they become tracked by this
            // context.
            el.RotationId = rotationId;
            el.Position   = pos++;
            ctx.RotationElements.Add(el);
        }
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var existing = await ctx.Rotations.FindAsync(id);
        if (existing != null) { ctx.Rotations.Remove(existing); await ctx.SaveChangesAsync(); }
    }
}

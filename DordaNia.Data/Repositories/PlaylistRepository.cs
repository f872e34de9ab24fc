/*
 * Loads and saves playlists with their ordered track items; each call opens its own context, and
 * reads use no tracking. SaveAsync writes the header first so that a new playlist gets its Id. It
 * then deletes every item and inserts new ones, so item order comes only from the positions
 * assigned during the save.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class PlaylistRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<Playlist>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.Playlists.AsNoTracking()
            .Include(p => p.Items).ThenInclude(i => i.Track).ThenInclude(t => t.Category)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Items is not loaded here, so a caller that needs the tracks must use GetByIdAsync.
    /// </summary>
    public async Task<List<Playlist>> GetHeadersAsync()
    {
        using var ctx = Ctx();
        return await ctx.Playlists.AsNoTracking()
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task<Playlist?> GetByIdAsync(int id)
    {
        using var ctx = Ctx();
        var pl = await ctx.Playlists.AsNoTracking()
            .Include(p => p.Items)
            .ThenInclude(i => i.Track)
            .ThenInclude(t => t.Category)
            .ThenInclude(c => c.ParentCategory)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (pl is null)
            return null;

        // Drops items whose track did not load and sorts the rest by Position, because Include
        // returns them in no set order.
        pl.Items = pl.Items
            .Where(i => i.Track != null)
            .OrderBy(i => i.Position)
            .ToList();

        return pl;
    }

    public async Task<int> SaveAsync(Playlist playlist, IEnumerable<int> trackIds)
    {
        using var ctx = Ctx();

        // Copies only scalar fields into a fresh object, so the caller's Items collection is not
        // attached and saved along with it.
        var header = new Playlist
        {
            Id = playlist.Id,
            Name = playlist.Name,
            Notes = playlist.Notes,
            ScheduleMode = playlist.ScheduleMode,
            ScheduledAt = playlist.ScheduledAt,
            Days = playlist.Days,
            StartTime = playlist.StartTime,
            MaxWaitMinutes = playlist.MaxWaitMinutes,
            IsActive = playlist.IsActive,
            LastFiredAt = playlist.LastFiredAt
        };

        // Id 0 means a new row; otherwise Update overwrites every copied column.
        if (header.Id == 0)
            ctx.Playlists.Add(header);
        else
            ctx.Playlists.Update(header);

        await ctx.SaveChangesAsync();

        // Runs directly in the database and must come after the first save, so that header.Id is
        // known for a new playlist.
        await ctx.PlaylistItems
            .Where(i => i.PlaylistId == header.Id)
            .ExecuteDeleteAsync();

        // Positions start at 0 and follow the order in which trackIds is enumerated; a repeated id
        // becomes a separate item.
        var pos = 0;
        foreach (var trackId in trackIds)
        {
            ctx.PlaylistItems.Add(new PlaylistItem
            {
                PlaylistId = header.Id,
                TrackId = trackId,
                Position = pos++
            });
        }

        await ctx.SaveChangesAsync();
        // Writes the new Id back, so saving the same object again becomes an update.
        playlist.Id = header.Id;
        return header.Id;
    }

    public async Task MarkFiredAsync(int id, DateTime firedAt)
    {
        using var ctx = Ctx();
        await ctx.Playlists.Where(p => p.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.LastFiredAt, firedAt));
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        // Items are deleted first, so the playlist row has no child rows left when it is removed.
        await ctx.PlaylistItems.Where(i => i.PlaylistId == id).ExecuteDeleteAsync();
        await ctx.Playlists.Where(p => p.Id == id).ExecuteDeleteAsync();
    }
}

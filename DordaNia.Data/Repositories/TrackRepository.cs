/*
 * Reads and changes Track rows through Entity Framework Core, and adds GetByCategoryIdsAsync and
 * RecordPlayAsync beyond ITrackRepository, so only holders of TrackRepository itself can call
 * those two. Every method opens its own context from Ctx and disposes it before returning, so
 * calls share no state and need no order. The tracks they return are no longer tracked; edits to
 * them reach the database only through the update methods. The list queries load each track's
 * Category with its ParentCategory and sort by Artist, then Title.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories
{
    public class TrackRepository : ITrackRepository
    {
        /// <summary>
        /// A new context per call, disposed by each caller's using, keeps every method
        /// self-contained.
        /// </summary>
        private AppDbContext Ctx() => AppDbContext.CreateDefault();

        public async Task<List<Track>> GetAllAsync()
        {
            using var ctx = Ctx();
            return await ctx.Tracks
                .Include(t => t.Category)
                    .ThenInclude(c => c.ParentCategory)
                .OrderBy(t => t.Artist).ThenBy(t => t.Title)
                .ToListAsync();
        }

        public async Task<List<Track>> GetByCategoryAsync(int categoryId)
        {
            using var ctx = Ctx();
            return await ctx.Tracks
                .Include(t => t.Category)
                    .ThenInclude(c => c.ParentCategory)
                .Where(t => t.CategoryId == categoryId)
                .OrderBy(t => t.Artist).ThenBy(t => t.Title)
                .ToListAsync();
        }

        /// <summary>The tracks of several subcategories selected at once.</summary>
        public async Task<List<Track>> GetByCategoryIdsAsync(IEnumerable<int> ids)
        {
            // Enumerates the ids once into a list that the query filter uses; an empty list
            // matches no track.
            var idList = ids.ToList();
            using var ctx = Ctx();
            return await ctx.Tracks
                .Include(t => t.Category)
                    .ThenInclude(c => c.ParentCategory)
                .Where(t => idList.Contains(t.CategoryId))
                .OrderBy(t => t.Artist).ThenBy(t => t.Title)
                .ToListAsync();
        }

        public async Task<List<Track>> SearchAsync(string query)
        {
            // Lowercasing both the query and each field makes matching ignore case; for example
            // "beat" finds the Title "Beatles Live". A null query throws here.
            var q = query.ToLower();
            using var ctx = Ctx();
            return await ctx.Tracks
                .Include(t => t.Category)
                    .ThenInclude(c => c.ParentCategory)
                .Where(t => t.Title.ToLower().Contains(q)
                         || t.Artist.ToLower().Contains(q)
                         || t.Album.ToLower().Contains(q))
                .OrderBy(t => t.Artist).ThenBy(t => t.Title)
                .ToListAsync();
        }

        public async Task<Track?> GetByIdAsync(int id)
        {
            using var ctx = Ctx();
            // Unlike the list queries, this loads Category but not its ParentCategory; an unknown
            // id gives null.
            return await ctx.Tracks
                .Include(t => t.Category)
                .FirstOrDefaultAsync(t => t.Id == id);
        }

        public async Task<bool> ExistsByPathAsync(string filePath)
        {
            using var ctx = Ctx();
            return await ctx.Tracks.AnyAsync(t => t.FilePath == filePath);
        }

        public async Task AddAsync(Track track)
        {
            using var ctx = Ctx();
            ctx.Tracks.Add(track);
            await ctx.SaveChangesAsync();
        }

        public async Task AddRangeAsync(IEnumerable<Track> tracks)
        {
            using var ctx = Ctx();
            ctx.Tracks.AddRange(tracks);
            await ctx.SaveChangesAsync();
        }

        public async Task UpdateAsync(Track track)
        {
            using var ctx = Ctx();
            var existing = await ctx.Tracks.FindAsync(track.Id);
            // An id with no stored row ends the call quietly, with nothing saved.
            if (existing == null) return;
            // Keeps the stored play data because SetValues copies every matching scalar from the
            // incoming track. For example, with 7 stored plays and an incoming track holding 0,
            // the row still has 7 after saving.
            int plays = existing.PlayCount;
            DateTime? lastPlayed = existing.LastPlayed;
            ctx.Entry(existing).CurrentValues.SetValues(track);
            // PlayCount/LastPlayed change only through RecordPlayAsync; an update with a whole Track keeps them.
            existing.PlayCount = plays;
            existing.LastPlayed = lastPlayed;
            await ctx.SaveChangesAsync();
        }

        /// <summary>Adds one to this track's play count alone and writes when it was last played.</summary>
        public async Task RecordPlayAsync(int trackId, DateTime playedAtUtc)
        {
            using var ctx = Ctx();
            // Runs one UPDATE in the database without loading the track, so the count grows from
            // the stored value rather than from a copy read earlier. An unknown id changes no row,
            // and tracks already loaded elsewhere keep their old count.
            await ctx.Tracks.Where(t => t.Id == trackId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(t => t.PlayCount, t => t.PlayCount + 1)
                    .SetProperty(t => t.LastPlayed, playedAtUtc));
        }


        public async Task UpdateCategoryAsync(int trackId, int categoryId)
        {
            using var ctx = Ctx();
            var track = await ctx.Tracks.FindAsync(trackId);
            if (track == null) return;
            // The categoryId is written as given, without checking here that such a category
            // exists.
            track.CategoryId = categoryId;
            await ctx.SaveChangesAsync();
        }

        public async Task UpdateFilePathAsync(int trackId, string newPath)
        {
            using var ctx = Ctx();
            var track = await ctx.Tracks.FindAsync(trackId);
            if (track == null) return;
            track.FilePath = newPath;
            await ctx.SaveChangesAsync();
        }


        public async Task DeleteAsync(int id)
        {
            using var ctx = Ctx();
            var track = await ctx.Tracks.FindAsync(id);
            // An unknown id skips SaveChangesAsync.
            if (track != null)
            {
                ctx.Tracks.Remove(track);
                await ctx.SaveChangesAsync();
            }
        }

        public async Task<int> CountAsync()
        {
            using var ctx = Ctx();
            return await ctx.Tracks.CountAsync();
        }

        public async Task<int> CountByCategoryAsync(int categoryId)
        {
            using var ctx = Ctx();
            return await ctx.Tracks.CountAsync(t => t.CategoryId == categoryId);
        }

        public async Task<int> CountByCategoryTypeAsync(CategoryType type)
        {
            using var ctx = Ctx();
            // Collects the ids of every category of this type and then counts tracks in any of
            // them. With no such category, it returns 0 without a second query.
            var catIds = await ctx.Categories
                .Where(c => c.Type == type)
                .Select(c => c.Id)
                .ToListAsync();
            if (catIds.Count == 0) return 0;
            return await ctx.Tracks.CountAsync(t => catIds.Contains(t.CategoryId));
        }

        public async Task DeleteByCategoryTypeAsync(CategoryType type)
        {
            using var ctx = Ctx();
            var catIds = await ctx.Categories
                .Where(c => c.Type == type)
                .Select(c => c.Id)
                .ToListAsync();
            if (catIds.Count == 0) return;
            // Removes all matching tracks in a single SaveChangesAsync, so either all are deleted
            // or, if saving fails, none are.
            var tracks = await ctx.Tracks.Where(t => catIds.Contains(t.CategoryId)).ToListAsync();
            ctx.Tracks.RemoveRange(tracks);
            await ctx.SaveChangesAsync();
        }
    }
}

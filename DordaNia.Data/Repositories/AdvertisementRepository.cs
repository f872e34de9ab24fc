/*
 * Reads and writes Advertisement rows, each method opening its own context from
 * AppDbContext.CreateDefault and disposing it before it returns, so no tracked entities carry over
 * between calls. The counter methods use ExecuteUpdateAsync, which changes rows directly in the
 * database without loading them, and the daily and hourly resets happen only when their methods
 * are called.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories
{
    public class AdvertisementRepository
    {
        private AppDbContext Ctx() => AppDbContext.CreateDefault();

        public async Task<List<Advertisement>> GetAllAsync()
        {
            using var ctx = Ctx();
            return await ctx.Advertisements.OrderBy(a => a.Client).ThenBy(a => a.Name).ToListAsync();
        }

        /// <summary>
        /// Both validity bounds are inclusive and are compared against UTC now. Ordering by
        /// LastPlayed ascending puts the least recently played advertisement first.
        /// </summary>
        public async Task<List<Advertisement>> GetActiveAsync()
        {
            using var ctx = Ctx();
            var now = DateTime.UtcNow;
            return await ctx.Advertisements
                .Where(a => a.IsActive && a.ValidFrom <= now && a.ValidTo >= now)
                .OrderBy(a => a.LastPlayed)
                .ToListAsync();
        }

        /// <summary>
        /// Null and empty client names are dropped before Distinct, and the result is sorted
        /// alphabetically.
        /// </summary>
        public async Task<List<string>> GetClientsAsync()
        {
            using var ctx = Ctx();
            return await ctx.Advertisements
                .Where(a => a.Client != null && a.Client != "")
                .Select(a => a.Client)
                .Distinct()
                .OrderBy(c => c)
                .ToListAsync();
        }

        public async Task<Advertisement?> GetByIdAsync(int id)
        {
            using var ctx = Ctx();
            return await ctx.Advertisements.FindAsync(id);
        }

        public async Task<bool> ExistsByPathAsync(string filePath)
        {
            using var ctx = Ctx();
            return await ctx.Advertisements.AnyAsync(a => a.FilePath == filePath);
        }

        /// <summary>
        /// The returned Id is the key the database generated, which SaveChangesAsync has written
        /// back into ad.
        /// </summary>
        public async Task<int> AddAsync(Advertisement ad)
        {
            using var ctx = Ctx();
            ctx.Advertisements.Add(ad);
            await ctx.SaveChangesAsync();
            return ad.Id;
        }

        /// <summary>
        /// Update marks every property modified, so all columns are written from ad and the object
        /// must carry the current values.
        /// </summary>
        public async Task UpdateAsync(Advertisement ad)
        {
            using var ctx = Ctx();
            ctx.Advertisements.Update(ad);
            await ctx.SaveChangesAsync();
        }

        public async Task DeleteAsync(int id)
        {
            using var ctx = Ctx();
            var ad = await ctx.Advertisements.FindAsync(id);
            if (ad != null) { ctx.Advertisements.Remove(ad); await ctx.SaveChangesAsync(); }
        }

        /// <summary>
        /// Only rows whose LastResetDate falls before today's UTC date are reset, so a second call
        /// on the same day changes nothing. For example, a row last reset yesterday at 23:50 UTC
        /// has PlaysToday set to 0 and LastResetDate set to now.
        /// </summary>
        public async Task ResetDailyCountersAsync()
        {
            using var ctx = Ctx();
            await ctx.Advertisements
                .Where(a => a.LastResetDate < DateTime.UtcNow.Date)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.PlaysToday, 0)
                    .SetProperty(a => a.LastResetDate, DateTime.UtcNow));
        }

        /// <summary>
        /// Both counters are incremented inside the UPDATE statement itself, not read and written
        /// back. An unknown id matches no row and changes nothing.
        /// </summary>
        public async Task IncrementPlayAsync(int id)
        {
            using var ctx = Ctx();
            await ctx.Advertisements
                .Where(a => a.Id == id)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(a => a.PlaysToday,   a => a.PlaysToday + 1)
                    .SetProperty(a => a.PlaysThisHour, a => a.PlaysThisHour + 1)
                    .SetProperty(a => a.LastPlayed, DateTime.UtcNow));
        }

        public async Task ResetHourlyCountersAsync()
        {
            using var ctx = Ctx();
            // No filter is applied, so every advertisement's hourly count goes to 0, whatever its
            // state.
            await ctx.Advertisements.ExecuteUpdateAsync(s => s.SetProperty(a => a.PlaysThisHour, 0));
        }
    }
}

/*
 * Stores cartwall categories and the slots assigned to them, each method using its own context
 * that is disposed asynchronously when it returns. Categories are listed by name, and slots are
 * fetched per category.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories
{
    public class CartwallRepository
    {
        public async Task<List<CartwallCategory>> GetAllCategoriesAsync()
        {
            await using var db = AppDbContext.CreateDefault();
            return await db.CartwallCategories.OrderBy(c => c.Name).ToListAsync();
        }

        public async Task<CartwallCategory> AddCategoryAsync(string name)
        {
            await using var db = AppDbContext.CreateDefault();
            // The Id generated by the database is written back into cat by SaveChangesAsync, so
            // the returned object can be used directly as an existing row.
            var cat = new CartwallCategory { Name = name };
            db.CartwallCategories.Add(cat);
            await db.SaveChangesAsync();
            return cat;
        }

        public async Task UpdateCategoryAsync(CartwallCategory cat)
        {
            await using var db = AppDbContext.CreateDefault();
            db.CartwallCategories.Update(cat);
            await db.SaveChangesAsync();
        }

        public async Task DeleteCategoryAsync(int id)
        {
            await using var db = AppDbContext.CreateDefault();
            var c = await db.CartwallCategories.FindAsync(id);
            if (c != null) { db.CartwallCategories.Remove(c); await db.SaveChangesAsync(); }
        }

        public async Task<List<CartwallSlot>> GetSlotsByCategoryAsync(int categoryId)
        {
            await using var db = AppDbContext.CreateDefault();
            return await db.CartwallSlots
                .Where(s => s.CategoryId == categoryId)
                .ToListAsync();
        }

        public async Task<CartwallSlot> UpsertSlotAsync(CartwallSlot slot)
        {
            await using var db = AppDbContext.CreateDefault();
            // An Id of 0 means the slot has never been saved and is inserted; any other Id updates
            // the row with that key. In both cases the same object is returned, carrying the
            // generated Id after an insert.
            if (slot.Id == 0) db.CartwallSlots.Add(slot);
            else              db.CartwallSlots.Update(slot);
            await db.SaveChangesAsync();
            return slot;
        }

        public async Task ClearSlotAsync(int slotId)
        {
            await using var db = AppDbContext.CreateDefault();
            var s = await db.CartwallSlots.FindAsync(slotId);
            // An unknown slotId finds nothing, and the method returns without saving.
            if (s != null) { db.CartwallSlots.Remove(s); await db.SaveChangesAsync(); }
        }
    }
}

/*
 * Manages commercial blocks and their ads, each call using its own short-lived context. Block
 * items carry a Position index: reads sort by it, and SaveBlockItemsAsync rewrites a block's whole
 * item list with positions 0, 1, 2 in the order given. GetBlockAdsAsync returns the ads in that
 * order, or shuffled when the block's ShuffleAds flag is set.
 */
using Microsoft.EntityFrameworkCore;
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories;

public class CommercialBlockRepository
{
    private AppDbContext Ctx() => AppDbContext.CreateDefault();

    public async Task<List<CommercialBlock>> GetAllAsync()
    {
        using var ctx = Ctx();
        return await ctx.CommercialBlocks.OrderBy(b => b.StartTime).ThenBy(b => b.Name).ToListAsync();
    }

    public async Task<CommercialBlock?> GetByIdWithItemsAsync(int id)
    {
        using var ctx = Ctx();
        return await ctx.CommercialBlocks
            .Include(b => b.Items.OrderBy(i => i.Position))
            .ThenInclude(i => i.Ad)
            .FirstOrDefaultAsync(b => b.Id == id);
    }

    public async Task<int> AddAsync(CommercialBlock block)
    {
        using var ctx = Ctx();
        ctx.CommercialBlocks.Add(block);
        await ctx.SaveChangesAsync();
        // Block.Id is read after the save, which fills in a store-generated key.
        return block.Id;
    }

    public async Task UpdateAsync(CommercialBlock block)
    {
        using var ctx = Ctx();
        ctx.CommercialBlocks.Update(block);
        await ctx.SaveChangesAsync();
    }

    public async Task DeleteAsync(int id)
    {
        using var ctx = Ctx();
        var block = await ctx.CommercialBlocks.FindAsync(id);
        if (block != null) { ctx.CommercialBlocks.Remove(block); await ctx.SaveChangesAsync(); }
    }

    public async Task<List<Advertisement>> GetBlockAdsAsync(int blockId)
    {
        using var ctx = Ctx();
        var block = await ctx.CommercialBlocks
            .Include(b => b.Items.OrderBy(i => i.Position))
            .ThenInclude(i => i.Ad)
            .FirstOrDefaultAsync(b => b.Id == blockId);

        // An unknown block yields an empty list rather than null.
        if (block == null) return new();

        var ads = block.Items.Select(i => i.Ad).ToList();
        if (block.ShuffleAds)
        {
            var rng = new Random();
            // This is a Fisher–Yates shuffle: each index, from the last down, swaps with a random
            // index at or below it. With three ads, i=2 swaps with one of 0–2, then i=1 with one
            // of 0–1.
            for (int i = ads.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (ads[i], ads[j]) = (ads[j], ads[i]);
            }
        }
        return ads;
    }

    public async Task SaveBlockItemsAsync(int blockId, IEnumerable<BlockItem> items)
    {
        using var ctx = Ctx();
        // The old rows are removed and the new ones added in a single SaveChangesAsync.
        var old = await ctx.BlockItems.Where(i => i.BlockId == blockId).ToListAsync();
        ctx.BlockItems.RemoveRange(old);
        int pos = 0;
        foreach (var item in items)
        {
            // Caller items are modified in place, and any BlockId or Position they already held is
            // overwritten.
            item.BlockId = blockId;
            item.Position = pos++;
            ctx.BlockItems.Add(item);
        }
        await ctx.SaveChangesAsync();
    }
}

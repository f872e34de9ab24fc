/*
 * Declares the track storage operations: listing, searching and counting tracks, finding them by
 * id or file path, and adding, updating, moving and deleting them, including counts and deletes
 * across every category of one CategoryType.
 */
using DordaNia.Core.Models;

namespace DordaNia.Data.Repositories
{
    public interface ITrackRepository
    {
        Task<List<Track>> GetAllAsync();
        Task<List<Track>> GetByCategoryAsync(int categoryId);
        Task<List<Track>> SearchAsync(string query);
        Task<Track?> GetByIdAsync(int id);
        Task<bool> ExistsByPathAsync(string filePath);
        Task AddAsync(Track track);
        Task AddRangeAsync(IEnumerable<Track> tracks);
        Task UpdateAsync(Track track);
        Task UpdateCategoryAsync(int trackId, int categoryId);
        Task UpdateFilePathAsync(int trackId, string newPath);
        Task DeleteAsync(int id);
        Task<int> CountAsync();
        Task<int> CountByCategoryAsync(int categoryId);
        Task<int> CountByCategoryTypeAsync(CategoryType type);
        Task DeleteByCategoryTypeAsync(CategoryType type);
    }
}

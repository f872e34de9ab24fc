using DordaNia.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace DordaNia.Data
{
    /// <summary>
    /// The SQLite database of the station. Each repository call opens its own short-lived context
    /// through <see cref="CreateDefault"/>.
    /// </summary>
    public class AppDbContext : DbContext
    {
        /// <summary>Environment variable that points the program at another database file.</summary>
        public const string PathVariable = "DORDANIA_DB";

        /// <summary>dordania.db in the user's AppData folder, beside the licence, unless DORDANIA_DB names another file.</summary>
        public static string DatabasePath =>
            Environment.GetEnvironmentVariable(PathVariable) is { Length: > 0 } path
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DordaNia", "dordania.db");

        private readonly string _path;

        public AppDbContext(string path) => _path = path;

        public static AppDbContext CreateDefault() => new(DatabasePath);

        /// <summary>
        /// Opens the database for the program: creates the file and its tables when missing, then
        /// brings an older file up to the current schema.
        /// </summary>
        public static void Initialize()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
            using var db = CreateDefault();
            db.Database.EnsureCreated();
            DbMigrationHelper.ApplyMigrations(db);
        }

        public DbSet<Track> Tracks => Set<Track>();
        public DbSet<Category> Categories => Set<Category>();
        public DbSet<Advertisement> Advertisements => Set<Advertisement>();
        public DbSet<CommercialBlock> CommercialBlocks => Set<CommercialBlock>();
        public DbSet<BlockItem> BlockItems => Set<BlockItem>();
        public DbSet<PlaybackLog> PlaybackLogs => Set<PlaybackLog>();
        public DbSet<TrackPlayLog> TrackPlayLogs => Set<TrackPlayLog>();
        public DbSet<ScheduleBlock> ScheduleBlocks => Set<ScheduleBlock>();
        public DbSet<Rotation> Rotations => Set<Rotation>();
        public DbSet<RotationElement> RotationElements => Set<RotationElement>();
        public DbSet<ForcedDay> ForcedDays => Set<ForcedDay>();
        public DbSet<Playlist> Playlists => Set<Playlist>();
        public DbSet<PlaylistItem> PlaylistItems => Set<PlaylistItem>();
        public DbSet<CartwallCategory> CartwallCategories => Set<CartwallCategory>();
        public DbSet<CartwallSlot> CartwallSlots => Set<CartwallSlot>();

        protected override void OnConfiguring(DbContextOptionsBuilder options) =>
            options.UseSqlite($"Data Source={_path}");

        protected override void OnModelCreating(ModelBuilder model)
        {
            model.Entity<Category>()
                .HasOne(c => c.ParentCategory)
                .WithMany(c => c.SubCategories)
                .HasForeignKey(c => c.ParentCategoryId);
            model.Entity<BlockItem>()
                .HasOne(i => i.Ad).WithMany().HasForeignKey(i => i.AdvertisementId);
            model.Entity<BlockItem>()
                .HasOne(i => i.Block).WithMany(b => b.Items).HasForeignKey(i => i.BlockId);
            model.Entity<PlaybackLog>()
                .HasOne(l => l.Ad).WithMany().HasForeignKey(l => l.AdvertisementId);
        }
    }
}

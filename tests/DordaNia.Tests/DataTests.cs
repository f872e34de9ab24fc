using DordaNia.Core.Models;
using DordaNia.Data;
using DordaNia.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace DordaNia.Tests;

/// <summary>
/// The environment variable is process-wide, so every class that changes one joins this collection
/// to run one test at a time.
/// </summary>
[CollectionDefinition("db", DisableParallelization = true)]
public class DbCollection { }

// Each test gets its own SQLite file (DORDANIA_DB), opened as the program opens it.
[Collection("db")]
public class DataTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and database
    /// file.
    /// </summary>
    private readonly string _dir = TestAudio.TempDir();
    private const DayOfWeek Mon = DayOfWeek.Monday, Tue = DayOfWeek.Tuesday, Wed = DayOfWeek.Wednesday;

    public DataTests() => Open("app.db");

    /// <summary>
    /// Returns the resolved path; calling it again with the same file name runs Initialize a second
    /// time on an existing database, which the migration tests rely on.
    /// </summary>
    private string Open(string file)
    {
        Environment.SetEnvironmentVariable(AppDbContext.PathVariable, Path.Combine(_dir, file));
        AppDbContext.Initialize();
        return AppDbContext.DatabasePath;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppDbContext.PathVariable, null);
        // Pooled connections keep the file open, and on systems that lock open files the folder
        // delete would fail without this call.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The returned category is used for its Id, so the code relies on AddAsync filling that in; a
    /// parent must already be saved.
    /// </summary>
    private static async Task<Category> Cat(string name, Category? parent = null, CategoryType type = CategoryType.Music)
    {
        var c = new Category { Name = name, Type = type, ParentCategoryId = parent?.Id };
        await new CategoryRepository().AddAsync(c);
        return c;
    }

    /// <summary>
    /// The file path is built from the title, so tracks with different titles never share a path.
    /// </summary>
    private static Track T(string title, string artist, Category cat, string album = "") =>
        new() { Title = title, Artist = artist, Album = album, CategoryId = cat.Id, FilePath = $"/m/{title}.mp3" };

    private static async Task<Advertisement> Ad(string name, string client = "", AdCategory cat = AdCategory.Commercial)
    {
        var a = new Advertisement { Name = name, Client = client, Category = cat };
        await new AdvertisementRepository().AddAsync(a);
        return a;
    }

    /// <summary>
    /// Runs the statements in order on one new connection and returns the scalar of the last one;
    /// SQLite creates the file if it is missing, which is how the older database is built.
    /// </summary>
    private static object? Sql(string path, params string[] sql)
    {
        using var c = new SqliteConnection($"Data Source={path}");
        c.Open();
        object? r = null;
        foreach (var q in sql) { using var cmd = c.CreateCommand(); cmd.CommandText = q; r = cmd.ExecuteScalar(); }
        return r;
    }

    [Fact]
    public async Task Tracks_SearchByCategoriesAndPlayCounts()
    {
        var rock = await Cat("Rock"); var pop = await Cat("Pop");
        var repo = new TrackRepository();
        var alpha = T("Alpha", "Zed", rock, "Night");
        await repo.AddRangeAsync(new[] { alpha, T("Beta", "Abba", pop, "Gold"), T("Gamma", "Miles", await Cat("Jazz"), "Kind of Blue") });

        // Case is ignored; title, artist and album are searched.
        foreach (var (q, title) in new[] { ("ALPH", "Alpha"), ("abb", "Beta"), ("kind", "Gamma") })
            Assert.Equal(title, Assert.Single(await repo.SearchAsync(q)).Title);

        var two = await repo.GetByCategoryIdsAsync(new[] { rock.Id, pop.Id });
        // Jazz is left out, two[1] is Alpha, and its Category was loaded together with it.
        Assert.Equal(new[] { "Beta", "Alpha" }, two.Select(t => t.Title));
        Assert.Equal("Rock", two[1].Category.Name);
        // An empty id list gives an empty result rather than every track.
        Assert.Empty(await repo.GetByCategoryIdsAsync(Array.Empty<int>()));

        var at = new DateTime(2025, 1, 2, 3, 4, 5);
        await repo.RecordPlayAsync(alpha.Id, at.AddHours(-1));
        await repo.RecordPlayAsync(alpha.Id, at);
        // Saving an edited copy that still carries PlayCount 0 leaves the play statistics alone.
        alpha.Title = "Alpha 2";
        await repo.UpdateAsync(alpha);
        var got = (await repo.GetByIdAsync(alpha.Id))!;
        // Two recorded plays give PlayCount 2, and LastPlayed is exactly the later of the two
        // timestamps.
        Assert.Equal(("Alpha 2", 2, at), (got.Title, got.PlayCount, got.LastPlayed!.Value));
    }

    [Fact]
    public async Task Categories_TreeDescendantsAndTrackCounts()
    {
        var music = await Cat("Music"); var rock = await Cat("Rock", music);
        var punk = await Cat("Punk", rock); var hc = await Cat("Hardcore", punk);
        await Cat("Jingles", type: CategoryType.Jingle);
        await Cat("Ids", type: CategoryType.Jingle);
        await new TrackRepository().AddRangeAsync(new[] { T("a", "x", rock), T("b", "x", rock), T("c", "x", punk) });
        var repo = new CategoryRepository();

        var roots = await repo.GetRootsWithChildrenAsync();
        // Music comes before the two Jingle roots, and those two are in name order; only roots are
        // listed, and their children hang off them.
        Assert.Equal(new[] { "Music", "Ids", "Jingles" }, roots.Select(c => c.Name));
        // Three levels below the root are loaded.
        Assert.Equal("Hardcore", roots[0].SubCategories.Single().SubCategories.Single().SubCategories.Single().Name);
        // The list starts with the id that was asked for and goes down the tree parent before
        // child.
        Assert.Equal(new[] { music.Id, rock.Id, punk.Id, hc.Id }, await repo.GetAllDescendantIdsAsync(music.Id));

        var counts = await repo.GetTrackCountsAsync();
        // A count covers only tracks assigned directly to that category, so Music, which holds
        // none of its own, has no entry at all.
        Assert.Equal((2, 1), (counts[rock.Id], counts[punk.Id]));
        Assert.False(counts.ContainsKey(music.Id));
    }

    [Fact]
    public async Task Advertisements_ActiveClientsAndPlayCounters()
    {
        var repo = new AdvertisementRepository();
        // The setup also includes an inactive ad, one that expired yesterday and one valid only
        // from tomorrow, and none of them should show up as active.
        var fresh = await Ad("Fresh", "Acme");
        var old = new Advertisement { Name = "Old", Client = "Bar", LastPlayed = DateTime.UtcNow.AddHours(-3),
                                      LastResetDate = DateTime.UtcNow.AddDays(-1), PlaysToday = 4, PlaysThisHour = 1 };
        foreach (var x in new[] { old, new() { Name = "Off", Client = "Acme", IsActive = false },
                                  new() { ValidTo = DateTime.UtcNow.AddDays(-1) }, new() { ValidFrom = DateTime.UtcNow.AddDays(1) } })
            await repo.AddAsync(x);

        // Active and in date, least recently played first (never played leads).
        Assert.Equal(new[] { "Fresh", "Old" }, (await repo.GetActiveAsync()).Select(a => a.Name));
        // Acme is listed once although two ads carry it, one of them inactive.
        Assert.Equal(new[] { "Acme", "Bar" }, await repo.GetClientsAsync());

        await repo.IncrementPlayAsync(fresh.Id);
        await repo.IncrementPlayAsync(fresh.Id);
        // Two plays give Fresh a LastPlayed of now, so Old, played three hours ago, moves ahead of
        // it.
        Assert.Equal(new[] { "Old", "Fresh" }, (await repo.GetActiveAsync()).Select(a => a.Name));
        await repo.ResetHourlyCountersAsync();
        await repo.ResetDailyCountersAsync();   // only the ad last reset before today
        var f = (await repo.GetByIdAsync(fresh.Id))!;
        var o = (await repo.GetByIdAsync(old.Id))!;
        // The hourly reset zeroed both ads; the daily reset cleared only Old, so Fresh keeps
        // PlaysToday 2.
        Assert.Equal((2, 0, 0, 0), (f.PlaysToday, f.PlaysThisHour, o.PlaysToday, o.PlaysThisHour));
        // The daily reset also moves LastResetDate to today in UTC.
        Assert.Equal(DateTime.UtcNow.Date, o.LastResetDate.Date);
    }

    [Fact]
    public async Task CommercialBlocks_ItemsInPositionOrderAndReplaced()
    {
        var a = await Ad("A"); var b = await Ad("B"); var c = await Ad("C");
        var repo = new CommercialBlockRepository();
        int id = await repo.AddAsync(new CommercialBlock { Name = "Morning" });

        // Every item is given Position 9, but the saved positions come from list order, 0 to 2, as
        // the next assertion shows.
        await repo.SaveBlockItemsAsync(id, new[] { c, a, b }.Select(x => new BlockItem { AdvertisementId = x.Id, Position = 9 }));
        var items = (await repo.GetByIdWithItemsAsync(id))!.Items;
        Assert.Equal(new[] { "C0", "A1", "B2" }, items.Select(i => i.Ad.Name + i.Position));
        Assert.Equal(new[] { "C", "A", "B" }, (await repo.GetBlockAdsAsync(id)).Select(x => x.Name));

        // Saving again replaces the whole item list: A and C disappear.
        await repo.SaveBlockItemsAsync(id, new[] { new BlockItem { AdvertisementId = b.Id } });
        Assert.Equal("B", Assert.Single((await repo.GetByIdWithItemsAsync(id))!.Items).Ad.Name);
        // An id with no block gives an empty list, not an exception.
        Assert.Empty(await repo.GetBlockAdsAsync(id + 1));
    }

    [Fact]
    public async Task PlaybackLogs_OrdinarySpotsByClientAndDate()
    {
        var repo = new PlaybackLogRepository();
        // Only this play is logged with a block id, 7; the other plays have none.
        await repo.LogPlayAsync((await Ad("Spot1", "Acme")).Id, 7);
        foreach (var ad in new[] { await Ad("Spot2", "Bar"), await Ad("Promo", "Station", AdCategory.OnAirPromo), await Ad("Spot3") })
            await repo.LogPlayAsync(ad.Id);

        // Four plays are logged but three come back: the OnAirPromo spot is left out.
        Assert.Equal(3, (await repo.GetLogsAsync()).Count);
        Assert.Equal(3, (await repo.GetLogsAsync("Todos los clientes")).Count);
        var one = Assert.Single(await repo.GetLogsAsync("Acme"));
        Assert.Equal(("Spot1", 7), (one.Ad.Name, one.BlockId!.Value));

        // Local bounds are compared against the UTC timestamps.
        var now = DateTime.Now;
        Assert.Equal(3, (await repo.GetLogsAsync(null, now.AddMinutes(-5), now.AddMinutes(5))).Count);
        // A start five minutes in the future excludes everything, and so does an end five minutes
        // in the past for Bar.
        Assert.Empty(await repo.GetLogsAsync(null, now.AddMinutes(5)));
        Assert.Empty(await repo.GetLogsAsync("Bar", null, now.AddMinutes(-5)));
        // Only clients of the ordinary logged spots appear: neither Station's promo nor Spot3,
        // which has no client.
        Assert.Equal(new[] { "Acme", "Bar" }, await repo.GetLoggedClientsAsync());
    }

    [Fact]
    public async Task TrackPlayLogs_FilterCapAndPurge()
    {
        var repo = new TrackPlayLogRepository();
        var now = DateTime.UtcNow;
        // The ages are in hours; "Old" is 40 days back, so it lies outside both the one-day window
        // and the 30-day purge.
        foreach (var (title, artist, type, age) in new[] { ("Old", "X", "Track", 24 * 40), ("Hello", "Adele", "Track", 3),
                                                           ("ID", "", "Jingle", 2), ("Spot", "", "Advertisement", 1) })
            await repo.LogAsync(new TrackPlayLog { Title = title, Artist = artist, ItemType = type, PlayedAt = now.AddHours(-age) });

        Assert.Equal(new[] { "Spot", "ID", "Hello", "Old" }, (await repo.GetLogsAsync(itemType: "Todos")).Select(l => l.Title));
        Assert.Equal("ID", Assert.Single(await repo.GetLogsAsync(itemType: "Jingle")).Title);
        Assert.Equal("Hello", Assert.Single(await repo.GetLogsAsync(search: "Adel")).Title);
        // The local lower bound of one day ago excludes only "Old".
        Assert.Equal(3, (await repo.GetLogsAsync(from: DateTime.Now.AddDays(-1))).Count);
        // The limit keeps the newest rows.
        Assert.Equal(new[] { "Spot", "ID" }, (await repo.GetLogsAsync(limit: 2)).Select(l => l.Title));
        // Only "Old" is older than the upper bound of one day ago.
        Assert.Equal(1, await repo.CountAsync(to: DateTime.Now.AddDays(-1)));

        await repo.DeleteOlderThanAsync(30);
        // The purge removes "Old" and keeps the three recent rows.
        Assert.Equal(3, await repo.CountAsync());
    }

    [Fact]
    public async Task ScheduleBlocks_ActiveBlockCopyDayAndCounts()
    {
        var rock = await Cat("Rock", await Cat("Music"));
        var rotRepo = new RotationRepository();
        int rot = await rotRepo.AddAsync(new Rotation { Name = "Day" });
        await rotRepo.SaveElementsAsync(rot, new[] { new RotationElement { CategoryId = rock.Id, Label = "r" },
            new RotationElement { ElementType = RotationElementType.File, FilePath = "/id.mp3", Label = "f" } });
        var repo = new ScheduleBlockRepository();
        ScheduleBlock B(string name, DayOfWeek d, int from, int to, int prio = 0, bool on = true, int? r = null) =>
            new() { Name = name, DayOfWeek = d, StartTime = new(from, 0), EndTime = new(to, 0), Priority = prio, IsActive = on, RotationId = r };
        // Base covers 6 to 12 with the rotation at priority 0, Show and Late are one-hour
        // priority-5 blocks, and Off overlaps everything at priority 9 but is inactive.
        foreach (var b in new[] { B("Base", Mon, 6, 12, r: rot), B("Show", Mon, 9, 10, 5), B("Late", Mon, 10, 11, 5),
                                  B("Off", Mon, 6, 12, 9, false), B("Tue", Tue, 0, 23) })
            await repo.AddAsync(b);

        async Task<string?> At(DayOfWeek d, int h, int m = 0) => (await repo.GetActiveBlockAsync(d, new TimeOnly(h, m)))?.Name;
        Assert.Equal("Show", await At(Mon, 9, 30));   // highest priority; an inactive block never counts
        Assert.Equal("Late", await At(Mon, 10));      // start inclusive, end exclusive
        // Base ends at 12 and the end is exclusive, so nothing covers noon.
        Assert.Null(await At(Mon, 12));
        Assert.Null(await At(DayOfWeek.Sunday, 9));
        // At 11:30 only Base covers the time, and its rotation comes back with its elements in
        // order and each category's parent loaded.
        var rotation = (await repo.GetActiveBlockAsync(Mon, new TimeOnly(11, 30)))!.Rotation!;
        Assert.Equal(new[] { "r", "f" }, rotation.Elements.Select(e => e.Label));
        Assert.Equal("Music", rotation.Elements.First().Category!.ParentCategory!.Name);

        // Tuesday's own "Tue" block is replaced, not kept: Tuesday ends up with exactly Monday's
        // four blocks, the inactive one included, in start-time order.
        await repo.CopyDayToAsync(Mon, new[] { Tue, Wed });
        var tue = await repo.GetByDayAsync(Tue);
        Assert.Equal(new[] { "Base", "Off", "Show", "Late" }, tue.Select(b => b.Name));
        // The copies keep their RotationId.
        Assert.Equal(rot, tue[0].RotationId);
        var counts = await repo.GetCountsPerDayAsync();
        // The counts include inactive blocks.
        Assert.Equal(new[] { (Mon, 4), (Tue, 4), (Wed, 4) }, counts.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)));
    }

    [Fact]
    public async Task RotationsAndForcedDays_ElementsReplacedAndDayFoundByDate()
    {
        var cat = await Cat("Hits");
        var rotRepo = new RotationRepository();
        int id = await rotRepo.AddAsync(new Rotation { Name = "Weekend" });
        await rotRepo.SaveElementsAsync(id, new[] { new RotationElement { CategoryId = cat.Id, Label = "a" } });
        // The second save replaces "a"; the element given Position 5 is stored at 0, and the one
        // without a category has a null Category.
        await rotRepo.SaveElementsAsync(id, new[] { new RotationElement { Label = "b", Position = 5 }, new RotationElement { CategoryId = cat.Id, Label = "c" } });
        // Updating the header changes the name and the artist spacing but leaves the saved
        // elements alone.
        await rotRepo.UpdateMetaAsync(new Rotation { Id = id, Name = "Weekend 2", MinSongsBetweenSameArtist = 9 });

        var r = Assert.Single(await rotRepo.GetAllAsync());
        Assert.Equal(("Weekend 2", 9), (r.Name, r.MinSongsBetweenSameArtist));
        Assert.Equal(new[] { "b0", "c1Hits" }, r.Elements.Select(e => e.Label + e.Position + e.Category?.Name));

        // A forced day is found by its calendar date whatever the time of day on either side.
        var days = new ForcedDayRepository();
        await days.AddAsync(new ForcedDay { Name = "Fiesta", Date = new DateTime(2025, 3, 10, 14, 30, 0), RotationId = id });
        Assert.Equal(id, (await days.GetByDateAsync(new DateTime(2025, 3, 10, 23, 59, 59)))?.RotationId);
        Assert.Null(await days.GetByDateAsync(new DateTime(2025, 3, 11)));
    }

    [Fact]
    public async Task Playlists_SaveOrderedGetMarkFiredDelete()
    {
        var pop = await Cat("Pop", await Cat("Music"));
        var ts = new[] { T("One", "A", pop), T("Two", "B", pop), T("Three", "C", pop) };
        await new TrackRepository().AddRangeAsync(ts);
        var repo = new PlaylistRepository();
        var pl = new Playlist { Name = "Morning", ScheduleMode = PlaylistScheduleMode.Recurring };

        // The order of the ids sets the item order.
        int id = await repo.SaveAsync(pl, new[] { ts[2].Id, ts[0].Id, ts[1].Id });
        var got = (await repo.GetByIdAsync(id))!;
        Assert.Equal(new[] { "Three", "One", "Two" }, got.Items.Select(i => i.Track.Title));
        // Each item's track comes with its category and that category's parent.
        Assert.Equal("Music", got.Items.First().Track.Category.ParentCategory!.Name);

        // Saving again updates the same header and replaces the items.
        pl.Name = "Morning 2";
        // The second save updates the existing header rather than adding one, as the single header
        // below shows.
        await repo.SaveAsync(pl, new[] { ts[1].Id });
        Assert.Equal("Morning 2", Assert.Single(await repo.GetHeadersAsync()).Name);
        var two = Assert.Single((await repo.GetAllAsync())[0].Items).Track;
        Assert.Equal(("Two", "Pop"), (two.Title, two.Category.Name));   // a scheduled playlist item's type comes from it

        var fired = new DateTime(2025, 5, 1, 7, 15, 0);
        await repo.MarkFiredAsync(id, fired);
        // The fire time is read back unchanged.
        Assert.Equal(fired, (await repo.GetByIdAsync(id))!.LastFiredAt);
        await repo.DeleteAsync(id);
        Assert.Null(await repo.GetByIdAsync(id));
        using var db = AppDbContext.CreateDefault();
        // Deleting the playlist also removed its items, as a direct query on the context shows.
        Assert.Empty(db.PlaylistItems);
    }

    [Fact]
    public async Task Cartwall_CategoriesAndSlots()
    {
        var repo = new CartwallRepository();
        var jingles = await repo.AddCategoryAsync("Jingles");
        var fx = await repo.AddCategoryAsync("Effects");
        jingles.Name = "Beds";
        await repo.UpdateCategoryAsync(jingles);
        Assert.Equal(new[] { "Beds", "Effects" }, (await repo.GetAllCategoriesAsync()).Select(c => c.Name));

        // The slot returned by UpsertSlotAsync carries its new Id, which the later upsert uses to
        // update instead of adding.
        var slot = await repo.UpsertSlotAsync(new CartwallSlot { CategoryId = fx.Id, Position = 3, Label = "Boom", FilePath = "/boom.wav" });
        await repo.UpsertSlotAsync(new CartwallSlot { CategoryId = jingles.Id, Label = "Bed" });
        slot.Label = "Bang";
        await repo.UpsertSlotAsync(slot);   // same id: updated, not added
        var s = Assert.Single(await repo.GetSlotsByCategoryAsync(fx.Id));
        Assert.Equal((slot.Id, "Bang", 3), (s.Id, s.Label, s.Position));

        // After the slot is cleared the category holds no slots, and the category can then be
        // deleted.
        await repo.ClearSlotAsync(slot.Id);
        Assert.Empty(await repo.GetSlotsByCategoryAsync(fx.Id));
        await repo.DeleteCategoryAsync(fx.Id);
        Assert.Equal("Beds", Assert.Single(await repo.GetAllCategoriesAsync()).Name);
    }

    /// <summary>
    /// Joins the SQL text of every schema object in name order into one string, so two snapshots of
    /// a schema can be compared as plain strings.
    /// </summary>
    private const string SchemaSql = "SELECT group_concat(sql, ';') FROM (SELECT sql FROM sqlite_master ORDER BY name)";

    [Fact]
    public async Task Migration_FreshFileThenSecondRunChangesNothing()
    {
        string path = AppDbContext.DatabasePath;
        // A fresh file is at user_version 1 with 15 tables of its own; SQLite's internal tables
        // are excluded by the name filter.
        Assert.Equal(1L, Sql(path, "PRAGMA user_version"));
        Assert.Equal(15L, Sql(path, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%'"));

        // The one-off fixes are spent: later history and a hard cut are not rewritten.
        var t = T("Song", "Artist", await Cat("Music"));
        // A cue-out with no fade and a logged play of the same title and artist are exactly the
        // cases the old-file migration rewrites; after the second run below they must stay as they
        // are.
        t.CueOut = 30; t.FadeOut = 0;
        await new TrackRepository().AddAsync(t);
        await new TrackPlayLogRepository().LogAsync(new TrackPlayLog { Title = "Song", Artist = "Artist" });
        var schema = Sql(path, SchemaSql);
        // Opening the same file again runs Initialize once more, and the schema must come out
        // identical.
        Assert.Equal(schema, Sql(Open("app.db"), SchemaSql));
        var got = (await new TrackRepository().GetByIdAsync(t.Id))!;
        // PlayCount stays 0 despite the logged play, and EchoTail stays false despite the hard
        // cut.
        Assert.Equal((0, false), (got.PlayCount, got.EchoTail));
    }

    [Fact]
    public async Task Migration_OlderFileIsBroughtUp()
    {
        // Before rotations and commercial blocks: Tracks had CueOut/FadeOut but no EchoTail.
        string path = Path.Combine(_dir, "old.db");
        // Each table gets an autoincrement Id followed by the columns given.
        static string Tbl(string name, string cols) => $"CREATE TABLE {name} (Id INTEGER PRIMARY KEY AUTOINCREMENT, {cols})";
        const string D = "'2024-01-01 00:00:00'";
        // The Sql helper creates old.db and fills it with the older tables and rows before
        // Initialize ever sees the file.
        Sql(path,
            Tbl("Categories", "Name TEXT, Type INTEGER, Color TEXT, ParentCategoryId INTEGER"),
            Tbl("Tracks", "Title TEXT, Artist TEXT, Album TEXT, Duration TEXT, CategoryId INTEGER, FilePath TEXT, LufsIntegrated REAL, " +
                "LufsPeak REAL, ReplayGain REAL, IsNormalized INTEGER, CueOut REAL, FadeOut REAL, LastPlayed TEXT, PlayCount INTEGER, DateAdded TEXT"),
            Tbl("Advertisements", "Name TEXT, Client TEXT, FilePath TEXT, Duration TEXT, LufsIntegrated REAL, IsActive INTEGER, ValidFrom TEXT, " +
                "ValidTo TEXT, AllowedDays INTEGER, LastPlayed TEXT, LastResetDate TEXT, PlaysToday INTEGER, PlaysThisHour INTEGER"),
            Tbl("ScheduleBlocks", "Name TEXT, DayOfWeek INTEGER, StartTime TEXT, EndTime TEXT, Type INTEGER, CategoryId INTEGER, " +
                "AdsPerRotation INTEGER, TracksPerRotation INTEGER, Priority INTEGER, IsActive INTEGER"),
            Tbl("TrackPlayLogs", "Title TEXT, Artist TEXT, DurationSec INTEGER, ItemType TEXT, CategoryName TEXT, PlayedAt TEXT"),
            "INSERT INTO Categories VALUES (1, 'Music', 0, '#fff', NULL)",
            $"INSERT INTO Tracks VALUES (1, 'Song', 'Artist', '', '00:03:00', 1, '/1', -14, -1, 0, 1, 170, 0, NULL, 0, {D}), " +
                $"(2, 'Other', 'Band', '', '00:03:00', 1, '/2', -14, -1, 0, 1, 0, 2, NULL, 0, {D})",
            "INSERT INTO TrackPlayLogs VALUES (1, 'song', ' ARTIST', 180, 'Track', '', '2024-02-01 10:00:00'), " +
                "(2, 'Song', 'Artist', 180, 'Track', '', '2024-02-03 10:00:00'), (3, 'Song', 'Artist', 30, 'Advertisement', '', '2024-02-05 10:00:00')",
            $"INSERT INTO Advertisements VALUES (1, 'Spot', 'Acme', '/s', '00:00:30', -14, 1, {D}, '2099-01-01 00:00:00', 127, NULL, {D}, 0, 0)");

        // Initializing the older file migrates it in place.
        Open("old.db");

        // Play counts rebuilt from history (case and spaces ignored, ads left out); cue-out without fade keeps a hard cut.
        var tracks = await new TrackRepository().GetAllAsync();
        // Song: two track rows, one of them written "song" / " ARTIST", give PlayCount 2, and
        // CueOut 170 with FadeOut 0 gives EchoTail; Other has a fade, so no EchoTail.
        Assert.Equal(new[] { ("Song", 2, true), ("Other", 0, false) }, tracks.Select(t => (t.Title, t.PlayCount, t.EchoTail)));
        // LastPlayed is the later of the two track rows, not the advertisement row that comes
        // after them.
        Assert.Equal(new DateTime(2024, 2, 3, 10, 0, 0), tracks[0].LastPlayed);
        var ad = Assert.Single(await new AdvertisementRepository().GetActiveAsync());
        // Columns the old table lacked come back as priority 5 and an empty slot list.
        Assert.Equal((5, "[]"), (ad.Priority, ad.ScheduledSlots));
        // The migrated category gets an IntroSweeperEvery of 3.
        Assert.Equal(3, (await new CategoryRepository().GetByIdAsync(1))!.IntroSweeperEvery);

        // The tables added later work through their repositories.
        int rot = await new RotationRepository().AddAsync(new Rotation { Name = "R" });
        // DayOfWeek is left at its enum default, Sunday, which is why the lookup below asks for
        // Sunday.
        await new ScheduleBlockRepository().AddAsync(new ScheduleBlock { Name = "S", EndTime = new(23, 0), RotationId = rot });
        Assert.Equal(rot, (await new ScheduleBlockRepository().GetActiveBlockAsync(DayOfWeek.Sunday, new(8, 0)))!.Rotation!.Id);
        var blocks = new CommercialBlockRepository();
        int block = await blocks.AddAsync(new CommercialBlock { Name = "B", ShuffleAds = true });
        await blocks.SaveBlockItemsAsync(block, new[] { new BlockItem { AdvertisementId = ad.Id } });
        Assert.Equal("Spot", Assert.Single(await blocks.GetBlockAdsAsync(block)).Name);
        await new PlaybackLogRepository().LogPlayAsync(ad.Id, block);
        Assert.Equal(new[] { "Acme" }, await new PlaybackLogRepository().GetLoggedClientsAsync());
        // Track ids 1 and 2 are the rows seeded into the old file.
        await new PlaylistRepository().SaveAsync(new Playlist { Name = "P" }, new[] { 1, 2 });
        // The migrated file ends at the same user_version as a fresh one.
        Assert.Equal(1L, Sql(path, "PRAGMA user_version"));
    }
}

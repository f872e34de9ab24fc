/*
 * Checks the core playout logic without a database: which advertisement the scheduler picks and
 * what status it reports, how playout items are built from tracks and ads and cloned for replay,
 * how a folder scan finds new audio and reports progress, and what the loudness and cue-point
 * analyzers measure. Audio inputs are WAV tones that TestAudio writes into fresh temp folders, and
 * ads are built in memory from one default that each case then changes.
 */
using DordaNia.Core.Audio.Analysis;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Audio.Engine;
using DordaNia.Core.Audio.Metadata;
using DordaNia.Core.Audio.Providers;
using DordaNia.Core.Models;

namespace DordaNia.Tests;

public class CoreTests
{
    /// <summary>
    /// Maps DayOfWeek, where Sunday is 0, onto a Monday-first bit: Monday gives (1+6)%7 = 0, so bit
    /// 0 (value 1), and Sunday gives (0+6)%7 = 6, so 1&lt;&lt;6 = 64.
    /// </summary>
    private static DaysOfWeekFlags Day(DateTime d) => (DaysOfWeekFlags)(1 << (((int)d.DayOfWeek + 6) % 7));

    /// <summary>
    /// Every ad starts active and in date, valid from yesterday to 30 days ahead with priority 5,
    /// so a case only has to break the one condition it tests.
    /// </summary>
    private static Advertisement Ad(string name, int priority = 5, DateTime? lastPlayed = null, Action<Advertisement>? set = null)
    {
        var ad = new Advertisement { Name = name, Priority = priority, LastPlayed = lastPlayed,
            ValidFrom = DateTime.Now.AddDays(-1), ValidTo = DateTime.Now.AddDays(30) };
        // The callback runs after the defaults are set, so whatever it assigns overrides them.
        set?.Invoke(ad);
        return ad;
    }

    [Fact]
    public void SelectNext_SkipsIneligible_LowestPriorityWins_NeverPlayedWinsTie()
    {
        var now = DateTime.Now;
        // The first four ads have priority 0 and would win if they were eligible, so their absence
        // from every result shows they are filtered out rather than merely outranked.
        var pool = new[]
        {
            Ad("inactive", 0, set: a => a.IsActive = false),
            Ad("expired", 0, set: a => a.ValidTo = now.AddDays(-1)),
            Ad("future", 0, set: a => a.ValidFrom = now.AddDays(1)),
            // Allowed only two days ahead, so a midnight passing during the test changes nothing.
            Ad("otherday", 0, set: a => a.AllowedDays = Day(now.AddDays(2))),
            Ad("played", 1, now.AddDays(-3)),
            Ad("never", 1),
            Ad("lowerRank", 2),
        };
        // "never" and "played" tie on priority 1, and the never-played ad wins; "lowerRank" loses
        // at priority 2, so the lower number ranks higher.
        Assert.Equal("never", AdvertisementScheduler.SelectNext(pool)?.Name);
        // With "never" removed, the ad played three days ago still beats the unplayed priority-2
        // ad: play history only breaks ties and does not outweigh priority.
        Assert.Equal("played", AdvertisementScheduler.SelectNext(pool.Where(a => a.Name != "never"))?.Name);
        // The first four are exactly the ineligible ads, so the result is null when nothing
        // qualifies.
        Assert.Null(AdvertisementScheduler.SelectNext(pool.Take(4)));
    }

    [Fact]
    public void GetStatus_CoversEveryState()
    {
        var now = DateTime.Now;
        Assert.Equal(CommercialStatus.Inactive, AdvertisementScheduler.GetStatus(Ad("i", set: a => a.IsActive = false)));
        Assert.Equal(CommercialStatus.Expired, AdvertisementScheduler.GetStatus(Ad("e", set: a => a.ValidTo = now.AddDays(-1))));
        Assert.Equal(CommercialStatus.Scheduled, AdvertisementScheduler.GetStatus(Ad("s", set: a => a.ValidFrom = now.AddDays(1))));
        // A ValidTo three days ahead counts as ExpiringSoon, while the default 30 days below
        // counts as Active.
        Assert.Equal(CommercialStatus.ExpiringSoon, AdvertisementScheduler.GetStatus(Ad("x", set: a => a.ValidTo = now.AddDays(3))));
        Assert.Equal(CommercialStatus.Active, AdvertisementScheduler.GetStatus(Ad("a")));
    }

    [Fact]
    public void PlayoutItem_FromTrackAndAd_CloneForReplayResetsState()
    {
        var track = new Track
        {
            Id = 7, Title = "Song", Artist = "Band", FilePath = "/m/song.wav", Duration = TimeSpan.FromSeconds(200),
            LufsIntegrated = -12f, FadeIn = 0.5f, FadeOut = 3f, EchoTail = true, CueIn = 1.5f, CueOut = 190f,
            IntroEnd = 8f, SweeperMode = IntroSweeperMode.OutroOnly, CategoryId = 4
        };
        var t = PlayoutItem.FromTrack(track);
        Assert.Equal((PlayoutItemType.Track, "Song", "Band", "/m/song.wav", 7, 4), (t.Type, t.Title, t.Artist, t.FilePath, t.TrackId, t.CategoryId));
        Assert.Equal((-12f, 0.5f, 3f, true, 1.5f, 190f, 8f, IntroSweeperMode.OutroOnly),
            (t.LufsIntegrated, t.FadeIn, t.FadeOut, t.EchoTail, t.CueIn, t.CueOut, t.IntroEnd, t.SweeperMode));

        var ad = new Advertisement { Id = 3, Name = "Spot", Client = "Shop", FilePath = "/a/spot.wav", Duration = TimeSpan.FromSeconds(20), LufsIntegrated = -15f, CueOut = 19f };
        var a = PlayoutItem.FromAdvertisement(ad);
        // For an ad, Client fills the Artist slot, FadeOut comes out as 1 although the ad sets
        // none, and TrackId stays null.
        Assert.Equal((PlayoutItemType.Advertisement, "Spot", "Shop", "/a/spot.wav", 3, -15f, 19f, 1f, (int?)null),
            (a.Type, a.Title, a.Artist, a.FilePath, a.AdvertisementId, a.LufsIntegrated, a.CueOut, a.FadeOut, a.TrackId));

        // The source item is given played-state values so that the clone can be seen resetting
        // them.
        a.Status = PlayoutStatus.Played; a.StartedAt = DateTime.Now; a.ActualDuration = TimeSpan.FromSeconds(19); a.ScheduledAt = DateTime.UtcNow;
        var c = a.CloneForReplay();
        // The clone is a new item with its own Id; it keeps the content fields but returns to
        // Queued, and the original keeps its Played status.
        Assert.NotEqual(a.Id, c.Id);
        Assert.Equal((PlayoutStatus.Queued, default(DateTime), TimeSpan.Zero, (DateTime?)null), (c.Status, c.StartedAt, c.ActualDuration, c.ScheduledAt));
        Assert.Equal((a.Title, a.FilePath, a.AdvertisementId, a.CueOut), (c.Title, c.FilePath, c.AdvertisementId, c.CueOut));
        Assert.Equal(PlayoutStatus.Played, a.Status);
    }

    /// <summary>
    /// Report runs inline on the caller, whereas Progress&lt;T&gt; posts its callbacks, so every
    /// report is already in the list when the scan's await returns.
    /// </summary>
    private sealed class ListProgress : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Reports = new();
        public void Report(ScanProgress value) => Reports.Add(value);
    }

    [Fact]
    public async Task ScanFolder_FindsOnlyNewAudio_ReportsProgress_TitleFallsBackToFileName()
    {
        string dir = TestAudio.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        TestAudio.WriteTone(Path.Combine(dir, "one.wav"), 0.5);
        TestAudio.WriteTone(Path.Combine(dir, "known.wav"), 0.5);
        TestAudio.WriteTone(Path.Combine(dir, "sub", "two.wav"), 1.0);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "not audio");
        File.WriteAllBytes(Path.Combine(dir, "sub", "cover.jpg"), new byte[] { 0xFF, 0xD8, 0xFF });

        var progress = new ListProgress();
        // The "already known" callback answers true only for known.wav, so that file is skipped
        // even though it is valid audio.
        var tracks = await new LibraryScanner().ScanFolderAsync(dir,
            f => Task.FromResult(Path.GetFileName(f) == "known.wav"), progress);

        // The .txt and .jpg files are ignored, the sub folder is searched, and each title comes
        // from the file name without its extension.
        Assert.Equal(new[] { "one", "two" }, tracks.Select(t => t.Title).OrderBy(s => s));
        var two = tracks.Single(t => t.Title == "two");
        Assert.Equal(1.0, two.Duration.TotalSeconds, 0.05);
        // Total is 3 because the skipped known.wav still counts as audio; Current runs 1, 2, 3,
        // then a closing report repeats 3 and carries Added = 2.
        Assert.Equal(4, progress.Reports.Count);
        Assert.Equal(new[] { 1, 2, 3, 3 }, progress.Reports.Select(p => p.Current));
        Assert.All(progress.Reports, p => Assert.Equal(3, p.Total));
        Assert.Equal(2, progress.Reports[^1].Added);
    }

    [Fact]
    public async Task Analyzers_MeasureLoudnessAndCuePointsOfToneBetweenSilences()
    {
        // 0.25 s silence, 1.5 s of a 1 kHz sine at -6 dBFS in both channels, 0.25 s silence.
        string path = TestAudio.WriteTone(Path.Combine(TestAudio.TempDir(), "tone.wav"), 1.5, peakDb: -6,
            leadSilence: 0.25, tailSilence: 0.25);

        // BS.1770: per channel mean square A²/2, K-weighting gain at 1 kHz ≈ +0.69 dB, channels summed:
        // -0.691 + 10·log10(2 · A²/2 · 10^0.069) = 20·log10(A) = -6 LUFS for the steady tone. The 17
        // 400 ms blocks (100 ms hop) hold 14.75 blocks' worth of tone, all above the relative gate:
        // 10·log10(14.75/17) ≈ -0.6 dB, so about -6.6 LUFS.
        const double expected = -6.6;

        var (lufs, peak) = await LufsAnalyzer.AnalyzeAsync(path);
        Assert.InRange(lufs, expected - 1, expected + 1);
        // The sample peak of the file itself, not of the K-weighted signal (about 0.7 dB higher).
        Assert.InRange(peak, -6.1f, -5.95f);

        var r = await AudioAnalyzer.AnalyzeAsync(path);
        Assert.InRange(r.Lufs, expected - 1, expected + 1);
        Assert.InRange(r.TruePeakDb, -6.1f, -5.95f);
        // The tone runs from 0.25 s to 0.25 + 1.5 = 1.75 s of a 2.0 s file; cue points may be off
        // by up to 0.06 s, the length of the file by 0.01 s.
        Assert.Equal(0.25, r.CueIn, 0.06);
        Assert.Equal(1.75, r.CueOut, 0.06);
        Assert.Equal(2.0, r.Duration.TotalSeconds, 0.01);

        var (cueIn, cueOut, duration) = await CuePointDetector.DetectAsync(path);
        Assert.Equal(0.25, cueIn, 0.06);
        Assert.Equal(1.75, cueOut, 0.06);
        Assert.Equal(2.0, duration.TotalSeconds, 0.01);
    }

    [Fact]
    public void ReaderFactory_OpensWav_RejectsUnknownExtension()
    {
        string dir = TestAudio.TempDir();
        string wav = TestAudio.WriteTone(Path.Combine(dir, "a.wav"), 1.0);
        // The reader is disposed right after the check so the file is not held open.
        using (var reader = AudioFileReaderFactory.CreateReader(wav))
            Assert.Equal(1.0, reader.TotalTime.TotalSeconds, 0.01);

        string other = Path.Combine(dir, "a.xyz");
        // The copy has the same bytes as the WAV and differs only in its extension, so the
        // rejection shows the factory chooses a reader by extension, not by content.
        File.Copy(wav, other);
        Assert.Throws<NotSupportedException>(() => AudioFileReaderFactory.CreateReader(other));
    }
}

/*
 * Tests for the playback side, in three layers. The first layer drives the audio engine and the
 * two sample-stage providers (crossfade and loudness normalization) directly. PlaybackTests feeds
 * them constant-valued sources, so every output sample can be checked against exact gains.
 * PlayoutTestBase wraps one PlayoutEngine for each test and records the items it puts on air and
 * completes, then stops and disposes it afterwards. The queue and transport classes build short
 * tone files, play them in real time and poll those records until the expected sequence has
 * happened.
 */
using System.Diagnostics;
using System.Reflection;
using DordaNia.Core.Audio.DSP;
using DordaNia.Core.Audio.Engine;
using DordaNia.Core.Models;
using NAudio.Wave;

// One test class at a time: the real-time playback tests time the engine's thread-pool timer, which
// the blocking waits of another class running beside them (StreamingTests) could hold up.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DordaNia.Tests;

// On Linux the output device is stubs/winmm (libwinmm.dll.so next to the tests): silent, real-time paced.
public class PlaybackTests
{
    /// <summary>A source of one repeated value.</summary>
    private sealed class Constant(float value, int rate = 1000) : ISampleProvider
    {
        /// <summary>
        /// Public and mutable, so a test can change the level of a source that a provider has
        /// already wrapped.
        /// </summary>
        public float Value = value;
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        /// <summary>
        /// Fills exactly the requested span and always reports it full, so the source never ends.
        /// </summary>
        public int Read(float[] buffer, int offset, int count) { Array.Fill(buffer, Value, offset, count); return count; }
    }

    [Fact]
    public async Task AudioEngine_plays_a_file_to_its_end_with_level_meter_and_clamped_volume()
    {
        string file = TestAudio.WriteTone(Path.Combine(TestAudio.TempDir(), "a.wav"), 1.0, peakDb: -6);
        using var engine = new AudioEngine();
        // Volume is clamped to the range 0 to 1: 1.5 reads back as 1 and -0.5 as 0.
        engine.Volume = 1.5f;
        Assert.Equal(1f, engine.Volume);
        engine.Volume = -0.5f;
        Assert.Equal(0f, engine.Volume);
        engine.Volume = 0.5f;

        var levels = new List<float>();
        // Asynchronous continuations keep the awaiting test code from running inline on the engine
        // thread that raises TrackEnded.
        var ended = new TaskCompletionSource<PlayoutItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        // LevelChanged is raised from the playback thread, so the list is locked on both the write
        // and the read.
        engine.LevelChanged += (_, e) => { lock (levels) levels.Add(e.LeftDb); };
        engine.TrackEnded += (_, e) => ended.TrySetResult(e.Item);

        var item = new PlayoutItem { FilePath = file, CueIn = 30 };   // cue-in past the end: ignored
        await engine.LoadAsync(item);
        // Position stays at zero after loading, which shows the out-of-range cue-in was dropped
        // rather than clamped to the end.
        Assert.Equal(TimeSpan.Zero, engine.Position);

        engine.Play();
        Assert.True(engine.IsPlaying);
        // The tone lasts 1 s, and the 15 s limit only keeps a stalled engine from hanging the run.
        Assert.Same(item, await ended.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.False(engine.IsPlaying);
        // The meter taps before the fader: the -6 dBFS tone reads -6 dBFS at Volume 0.5.
        lock (levels) Assert.InRange(levels.Max(), -6.5f, -5.5f);
    }

    [Fact]
    public void CrossfadeSampleProvider_fades_the_outgoing_out_and_the_incoming_in()
    {
        var fade = new CrossfadeSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(1000, 2));
        int completed = 0;
        fade.CrossfadeComplete += (_, _) => completed++;
        fade.SetOutgoing(new Constant(1f));
        var buf = new float[100];
        Assert.Equal(100, fade.Read(buf, 0, 100));
        Assert.All(buf, s => Assert.Equal(1f, s));

        fade.StartCrossfade(new Constant(2f), 0.5f);   // 500 frames = 1000 samples = 10 reads
        var mixed = new List<float>();
        // The completion count is still 0 before each of the ten reads, so CrossfadeComplete fires
        // only on the read that uses up the last fade frame.
        for (int i = 0; i < 10; i++)
        {
            Assert.Equal(0, completed);
            fade.Read(buf, 0, 100);
            mixed.AddRange(buf);
        }
        Assert.Equal(1, completed);
        Assert.Equal(1f, mixed[0], 4);                                  // all outgoing
        Assert.Equal(MathF.Sqrt(0.5f) * 3f, mixed[500], 3);             // half way: cos = sin = 0.707
        Assert.Equal(2f, mixed[^1], 2);                                 // all incoming
        fade.Read(buf, 0, 100);
        Assert.All(buf, s => Assert.Equal(2f, s));                      // incoming passes straight on

        // With a zero-length fade, the new source replaces the outgoing one on the next read, and
        // the completion event still fires.
        fade.StartCrossfade(new Constant(3f), 0f);                      // no fade: a straight cut
        fade.Read(buf, 0, 100);
        Assert.All(buf, s => Assert.Equal(3f, s));
        Assert.Equal(2, completed);
    }

    [Fact]
    public void NormalizationProvider_applies_gain_toward_the_target_and_leaves_unmeasured_items()
    {
        var source = new Constant(0.01f, 44100);
        var buf = new float[8];
        // The arguments are a -16 target and a -26 measurement, which gives +10 dB: 10^(10/20) ≈
        // 3.162, so 0.01 becomes about 0.0316.
        new NormalizationProvider(source, -16f, -26f).Read(buf, 0, 8);
        Assert.Equal(0.01f * MathF.Pow(10, 0.5f), buf[0], 5);          // +10 dB
        source.Value = 0.5f;
        new NormalizationProvider(source, -16f, -26f).Read(buf, 0, 8);
        Assert.Equal(1f, buf[0]);                                       // clipped, not 1.58
        // A NaN measurement means the item was never measured, so no gain is applied and 0.5
        // passes through unchanged.
        new NormalizationProvider(source, -16f, float.NaN).Read(buf, 0, 8);
        Assert.Equal(0.5f, buf[0]);

        // The AGC rides the gain toward the target loudness (channels summed, -0.691 dB), not the sample peak.
        source.Value = 0.02f;
        var agc = new NormalizationProvider(source, -16f, float.NaN, enableAgc: true);
        var block = new float[44100 * 2];
        // The block is 44100 stereo frames, which is one second at 44100 Hz, so the AGC gets 20
        // seconds to settle.
        for (int i = 0; i < 20; i++) agc.Read(block, 0, block.Length);
        // A constant v on both channels gives a loudness of -0.691 + 10·log10(2v²). Reaching -16
        // needs v ≈ 0.121, which is about +15.7 dB from the starting value of 0.02, with 0.5 dB of
        // tolerance.
        Assert.Equal(-16f, -0.691f + 10 * MathF.Log10(2 * block[^1] * block[^1]), 0.5f);
    }
}

/// <summary>A PlayoutEngine with its NowPlayingChanged and ItemCompleted recorded.</summary>
public abstract class PlayoutTestBase : IDisposable
{
    private readonly string _dir = TestAudio.TempDir();
    /// <summary>
    /// The engine raises its events from other threads, so both lists are only touched under their
    /// own lock.
    /// </summary>
    private readonly List<PlayoutItem> _on = new(), _done = new();
    protected readonly PlayoutEngine Engine = new();

    protected PlayoutTestBase()
    {
        Engine.NowPlayingChanged += (_, i) => { lock (_on) _on.Add(i); };
        Engine.ItemCompleted += (_, i) => { lock (_done) _done.Add(i); };
    }

    /// <summary>
    /// Returns snapshots, so assertions never enumerate a list that an event handler is appending
    /// to.
    /// </summary>
    protected PlayoutItem[] OnAir { get { lock (_on) return _on.ToArray(); } }
    protected PlayoutItem[] Done { get { lock (_done) return _done.ToArray(); } }

    /// <summary>
    /// Writes a tone file of the given length into the test's own temp folder and sets Duration to
    /// match, so tests can reason about real playing time.
    /// </summary>
    protected PlayoutItem Item(string name, double seconds, int? trackId = null) => new()
    {
        Title = name, Type = PlayoutItemType.Track, TrackId = trackId, Duration = TimeSpan.FromSeconds(seconds),
        FilePath = TestAudio.WriteTone(Path.Combine(_dir, name + ".wav"), seconds),
    };

    /// <summary>
    /// Polls every 50 ms and fails the test if the condition is still false after the given number
    /// of seconds.
    /// </summary>
    protected static async Task Until(Func<bool> condition, double seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // Stop runs before Dispose, so no playback is left running for the next test.
        Engine.Stop();
        Engine.Dispose();
    }
}

public class PlayoutQueueTests : PlayoutTestBase
{
    [Fact]
    public async Task Start_plays_the_queue_in_order_and_passes_over_an_unreadable_file()
    {
        PlayoutItem a = Item("a", 1), b = Item("b", 1);
        // The bad file sits in the same folder as the good tones and holds text, so only decoding
        // fails.
        var bad = new PlayoutItem { Title = "bad", FilePath = Path.Combine(Path.GetDirectoryName(a.FilePath)!, "bad.wav") };
        File.WriteAllText(bad.FilePath, "not a wave file");
        Engine.EnqueueRange([a, bad, b]);
        Engine.Start();
        await Until(() => !Engine.IsRunning);

        // The unreadable item never goes on air, but it is still reported as completed, with Error
        // status, between a and b.
        Assert.Equal([a, b], OnAir);
        Assert.Equal([a, bad, b], Done);
        Assert.Equal([PlayoutStatus.Played, PlayoutStatus.Error, PlayoutStatus.Played], Done.Select(i => i.Status));
        Assert.Empty(Engine.Queue);
    }

    [Fact]
    public async Task A_mix_mark_starts_the_next_item_before_the_first_ends()
    {
        PlayoutItem a = Item("a", 2), b = Item("b", 1);
        // The cue-out sits at 0.5 s into a's 2 s, with a 0.5 s fade, so b starts while a is still
        // sounding.
        a.CueOut = 0.5f;
        a.FadeOut = 0.5f;
        Engine.EnqueueRange([a, b]);
        Engine.Start();
        await Until(() => OnAir.Length == 2);
        // a is not yet reported done when b goes on air, which shows the two overlapped.
        Assert.DoesNotContain(a, Done);
        Assert.Same(b, Engine.NowPlaying);
        await Until(() => Done.Length == 2);
        Assert.All(Done, i => Assert.Equal(PlayoutStatus.Played, i.Status));
    }

    [Fact]
    public async Task StopAfterCurrent_stops_after_the_item_on_air_and_Start_goes_on()
    {
        PlayoutItem a = Item("a", 1), b = Item("b", 1);
        Engine.EnqueueRange([a, b]);
        Engine.Start();
        Engine.StopAfterCurrent = true;
        await Until(() => !Engine.IsRunning);
        Assert.Equal([a], Done);
        Assert.Equal([b], Engine.Queue);
        Assert.False(Engine.StopAfterCurrent);

        Engine.Start();
        await Until(() => Done.Length == 2);
        Assert.Equal([a, b], OnAir);
        Assert.Equal([a, b], Done);
    }

    [Fact]
    public async Task Loop_replays_the_current_item_until_turned_off()
    {
        PlayoutItem a = Item("a", 1), b = Item("b", 1);
        // The base class handler was registered first, so OnAir already holds the new item here:
        // Loop is switched off when the second airing starts.
        Engine.NowPlayingChanged += (_, _) => { if (OnAir.Length == 2) Engine.Loop = false; };
        Engine.EnqueueRange([a, b]);
        Engine.Loop = true;
        Engine.Start();
        await Until(() => !Engine.IsRunning);

        var on = OnAir;
        Assert.Equal(3, on.Length);
        Assert.Same(a, on[0]);
        // The repeat is a separate item object for the same file, and it is recorded in OnAir and
        // Done like any other item.
        Assert.NotSame(a, on[1]);
        Assert.Equal(a.FilePath, on[1].FilePath);
        Assert.Same(b, on[2]);
        Assert.Equal(on, Done);
    }

    [Fact]
    public async Task Queue_edits_after_the_next_item_was_preloaded_decide_what_plays()
    {
        // b and c share track id 2, and a runs 3 s so the queue edits land while it is on air.
        PlayoutItem a = Item("a", 3, 1), b = Item("b", 1, 2), c = Item("c", 1, 2), d = Item("d", 1, 3), e = Item("e", 1, 4);
        Engine.EnqueueRange([a, b, c, d]);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        await Task.Delay(300);   // lets b preload into the standby engine

        // Returns the ids of every removed item in queue order, including b even though it was
        // already preloaded.
        Assert.Equal([b.Id, c.Id], Engine.RemoveByTrackId(2));
        Engine.InsertAt(99, e);                  // clamped: appended
        Assert.Equal([d, e], Engine.Queue);
        Engine.MoveItem(0, 2);                   // past the end: refused
        // Moves e from index 1 to the front.
        Engine.MoveItem(1, 0);
        Assert.Equal([e, d], Engine.Queue);
        await Until(() => !Engine.IsRunning);

        Assert.Equal([a, e, d], OnAir);
        Assert.Equal([a, e, d], Done);           // b, removed after its preload, never went on air
    }
}

public class PlayoutTransportTests : PlayoutTestBase
{
    [Fact]
    public async Task Pause_then_Start_resumes_and_SkipCurrent_advances()
    {
        PlayoutItem a = Item("a", 1), b = Item("b", 2), c = Item("c", 1);
        Engine.EnqueueRange([a, b, c]);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        Engine.Pause();
        Assert.True(Engine.IsPaused);
        await Task.Delay(1500);                  // longer than a
        Assert.Empty(Done);

        // Start on a paused engine resumes the item that was on air instead of loading the next
        // one.
        Engine.Start();
        Assert.False(Engine.IsPaused);
        await Until(() => OnAir.Length == 2);
        Assert.Equal([a, b], OnAir);

        Engine.SkipCurrent();
        await Until(() => OnAir.Length == 3);
        Assert.Equal([a, b], Done);
        // b was skipped partway through its 2 s, so its recorded playing time is shorter than its
        // duration.
        Assert.True(b.ActualDuration < b.Duration);
        Assert.Same(c, Engine.NowPlaying);
    }

    [Fact]
    public async Task A_pause_longer_than_five_seconds_does_not_cut_the_song_when_resumed()
    {
        PlayoutItem a = Item("a", 2), b = Item("b", 1);
        Engine.EnqueueRange([a, b]);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        Engine.Pause();
        // Paused for 7.5 s, longer than the five seconds in the test name, while a is still
        // mid-song.
        await Task.Delay(7500);
        Engine.Start();
        await Task.Delay(1000);                  // a has about 2 s left
        Assert.Equal([a], OnAir);
        await Until(() => Done.Length == 2);
        Assert.Equal([a, b], OnAir);
    }

    [Fact]
    public async Task Restart_late_in_a_song_plays_it_again_to_its_mix_mark()
    {
        PlayoutItem a = Item("a", 8), b = Item("b", 1);
        a.CueOut = 7.5f;
        Engine.EnqueueRange([a, b]);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        // About 6 s into the 8 s song, so Restart has to go back to the start and not just run on
        // to the mix mark.
        await Task.Delay(6000);
        Engine.Restart();
        var clock = Stopwatch.StartNew();
        await Until(() => OnAir.Length == 2);
        // From the start, b should only come in at the 7.5 s cue-out, so at least 7 s must pass
        // after the restart.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(7), $"b after {clock.Elapsed}");
    }

    [Fact]
    public async Task Stop_and_StopWithFadeAsync_end_playout()
    {
        PlayoutItem a = Item("a", 2), b = Item("b", 2);
        Engine.EnqueueRange([a, b]);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        // Stop takes effect at once. a still completes, and b stays queued for the next Start.
        Engine.Stop();
        Assert.False(Engine.IsRunning);
        Assert.Null(Engine.NowPlaying);
        await Until(() => Done.Length == 1);
        Assert.Equal([b], Engine.Queue);

        Engine.Start();
        await Until(() => OnAir.Length == 2);
        var clock = Stopwatch.StartNew();
        var fading = Engine.StopWithFadeAsync();
        // IsRunning drops as soon as the fade begins, before the returned task finishes.
        Assert.False(Engine.IsRunning);
        await fading.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2.4));   // the fade takes at least 2.5 s
        Assert.Null(Engine.NowPlaying);
        Assert.Equal([a, b], OnAir);
    }

    [Fact]
    public async Task PlayIntroOverlay_plays_only_over_the_item_on_air_and_ducks_it()
    {
        PlayoutItem a = Item("a", 6), sweeper = Item("sweeper", 3);
        Engine.Enqueue(a);
        Engine.Start();
        await Until(() => OnAir.Length == 1);
        // Refused because the target item is not the one on air.
        Assert.False(Engine.PlayIntroOverlay(sweeper, sweeper.FilePath, float.NaN, 0, -8));   // not on air
        Engine.Pause();
        // Refused while playout is paused, even though a is the item on air.
        Assert.False(Engine.PlayIntroOverlay(a, sweeper.FilePath, float.NaN, 0, -8));
        Engine.Start();

        // ActiveEngine is non-public, so reflection is the only way to reach the on-air
        // AudioEngine and read its Duck level.
        var onAir = (AudioEngine)typeof(PlayoutEngine)
            .GetProperty("ActiveEngine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Engine)!;
        Assert.True(Engine.PlayIntroOverlay(a, sweeper.FilePath, float.NaN, 0, -8));
        await Until(() => Math.Abs(onAir.Duck - 0.398f) < 0.01f);   // -8 dB
        await Until(() => onAir.Duck > 0.999f);                       // back to level after the sweeper
    }
}

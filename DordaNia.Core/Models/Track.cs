namespace DordaNia.Core.Models
{
    public class Track
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        public string Album { get; set; } = string.Empty;
        public TimeSpan Duration { get; set; }
        public int CategoryId { get; set; }
        public Category Category { get; set; } = null!;
        public string FilePath { get; set; } = string.Empty;

        /// <summary>Integrated loudness of the file in LUFS (ITU-R BS.1770-4). -99 = not yet measured.</summary>
        public float LufsIntegrated { get; set; } = -99f;

        /// <summary>Peak loudness in LUFS. -99 = not yet measured.</summary>
        public float LufsPeak { get; set; } = -99f;

        /// <summary>Per-track playback gain adjustment (dB re 0 LUFS). 0 = unity gain (no correction applied).</summary>
        public float ReplayGain { get; set; } = 0.0f;

        /// <summary>Whether this track's loudness has been verified via analysis.</summary>
        public bool IsNormalized { get; set; } = false;

        /// <summary>Fade-in duration in seconds</summary>
        public float FadeIn { get; set; } = 0.0f;

        /// <summary>Fade-out duration in seconds</summary>
        public float FadeOut { get; set; } = 2.0f;

        /// <summary>Cue-in point in seconds</summary>
        public float CueIn { get; set; } = 0.0f;

        /// <summary>Cue-out point in seconds</summary>
        public float CueOut { get; set; } = 0.0f;

        /// <summary>
        /// When true, the track plays through its full duration without auto-triggering the fade.
        /// The header Fade Now button is the only way to end it.
        /// Useful for long mixes or tracks delivered with their own tail.
        /// </summary>
        public bool EchoTail { get; set; } = false;

        /// <summary>Last time this track was played</summary>
        public DateTime? LastPlayed { get; set; }

        /// <summary>Total play count</summary>
        public int PlayCount { get; set; }

        /// <summary>Date added to the library</summary>
        public DateTime DateAdded { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Seconds from the start of the track to the end of its intro (e.g. 8.5).
        /// When an incoming ad is starting and the guide track is at HOLD, the engine plays
        /// seconds 0 – IntroEnd of the guide track before skipping to IntroEnd,
        /// so listeners still hear the track's introduction rather than just the ad.
        /// 0 = not configured — falls back to the global AdIntroEndSec setting.
        /// </summary>
        public float IntroEnd { get; set; } = 0f;

        /// <summary>
        /// Per-track override for how to handle ads when this track is at HOLD.
        /// Default: inherits Config.Playback.IntroSweeperMode
        /// IntroOnly: play everything up to IntroEnd, then skip to seek position.
        /// FullPlay:  play the entire track, then fade in.
        /// BeatQuant: delay the switch to the moment the next downbeat lands
        ///            on a bar boundary — requires beat data in the Track table.
        /// </summary>
        public IntroSweeperMode SweeperMode { get; set; } = IntroSweeperMode.Default;
    }
}

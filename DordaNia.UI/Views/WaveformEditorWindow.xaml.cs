/*
 * Hosts a borderless editor window where the user places cue-in, cue-out, fade-end and intro
 * markers on an audio file's waveform, and passes those times to a view model (one for tracks, one
 * for advertisements) that saves them. On open, a background task reads the file once into
 * per-bucket min, max and RMS arrays. RenderWaveform paints the visible slice of those arrays into
 * a bitmap at device pixels, and UpdateMarkerGeometry places marker lines on an overlay canvas.
 * Both use _zoomFactor and _scrollOffset through TimeToX and XToTime, so every zoom, scroll, pan
 * or resize ends by re-rendering or re-placing markers. Mouse drags write times straight into the
 * view model, a separate preview player with a 50 ms timer draws a playhead, and auto-detect scans
 * the file's loudness to propose cue points and then saves them.
 */
using System.IO;
using MahApps.Metro.IconPacks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using DordaNia.Core.Models;
using DordaNia.UI.ViewModels;
using ScrollBar      = System.Windows.Controls.Primitives.ScrollBar;
using ScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;

namespace DordaNia.UI.Views;

public partial class WaveformEditorWindow : Window
{
    /// <summary>
    /// View model for whichever item is being edited. All marker times, flags and saving go through
    /// it, and the window keeps no copy of those values.
    /// </summary>
    private readonly IWaveformEditorVm _vm;

    /// <summary>
    /// The public constructors choose the view model by item type, and both pass it to the private
    /// constructor below.
    /// </summary>
    public WaveformEditorWindow(Track track) : this(new WaveformEditorViewModel(track)) { }
    public WaveformEditorWindow(Advertisement ad) : this(new AdvertisementWaveformEditorViewModel(ad)) { }

    // ── Waveform data ─────────────────────────────────────────
    private const int BucketsPerSecond = 300;
    /// <summary>
    /// Parallel arrays with one entry per bucket, BucketsPerSecond buckets per second of audio.
    /// ReadWave fills them once, and RenderWaveform only reads them afterwards. They stay null
    /// until loading finishes.
    /// </summary>
    private float[]? _waveMin, _waveMax, _waveRms;
    /// <summary>
    /// Set only after the arrays are stored. Handlers check it to choose between a full re-render
    /// and only moving the markers.
    /// </summary>
    private bool _waveformReady;

    // ── Zoom & scroll ─────────────────────────────────────────
    private double _zoomFactor = 1.0;
    /// <summary>
    /// At zoom z the visible span is 1/z of the file, so the handlers clamp this value to [0, 1 -
    /// 1/z]. At z = 2 it stays within 0..0.5.
    /// </summary>
    private double _scrollOffset;  // 0..1 : porcentaje de inicio del viewport
    /// <summary>
    /// Right-button pan state. The start position and offset are captured on press, so each move
    /// computes the offset from the total drag distance instead of adding up small steps.
    /// </summary>
    private bool _rightHeld;
    private double _panStartX;
    private double _panStartOffset;

    // ── Marker dragging ───────────────────────────────────────
    private enum DragTarget { None, CueIn, CueOut, End, Intro }
    /// <summary>
    /// The marker the left button is moving. It is chosen once on mouse down and cleared on mouse
    /// up, so a drag never switches markers partway through.
    /// </summary>
    private DragTarget _dragging = DragTarget.None;

    // ── Preview playback ──────────────────────────────────────
    private WaveOutEvent?    _previewWave;
    /// <summary>
    /// Kept next to the player because the playhead timer and «Marcar aquí» read its CurrentTime as
    /// the playback position.
    /// </summary>
    private AudioFileReader? _previewReader;
    /// <summary>
    /// A new timer is created for each preview, and StopPreview stops and drops it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _previewTimer;

    /// <summary>
    /// Fills the static text, hides controls the item type does not use, loads the detection
    /// thresholds from the saved app config, and shows marker values before any waveform exists.
    /// </summary>
    private WaveformEditorWindow(IWaveformEditorVm vm)
    {
        InitializeComponent();
        _vm        = vm;
        ArtistBlock.Text = vm.Artist;
        TitleBlock.Text  = vm.Title;

        // Podcasts y otros audios largos no usan el eco de cola; los anuncios no
        // necesitan mezcla de voz — se oculta el control y queda Fade fijo.
        if (!vm.ShowEchoTail)
            EchoTailCheck.Visibility = Visibility.Collapsed;

        // Los anuncios no necesitan sweeper — el punto de intro se oculta.
        if (!vm.SupportsIntro)
            IntroCard.Visibility = Visibility.Collapsed;

        // The combo's item order must match IntroSweeperMode's numeric values, because the index
        // is cast both ways, here and in SweeperMode_Changed.
        SweeperModeCombo.SelectedIndex = (int)vm.SweeperMode;

        // Thresholds are shown as whole dB values. AutoDetect_Click parses whatever the boxes hold
        // at the moment of the click.
        var cfg = AppConfig.Load();
        StartThreshBox.Text = cfg.CueDetectStartDb.ToString("F0");
        MixThreshBox.Text   = cfg.CueDetectMixDb.ToString("F0");
        EndThreshBox.Text   = cfg.CueDetectEndDb.ToString("F0");

        // Called before the waveform loads, so the cue values appear even if reading the audio
        // fails.
        RefreshDisplays();
        // The load is started without awaiting, so the window shows at once. Read errors are
        // caught inside LoadWaveformAsync.
        _ = LoadWaveformAsync(vm.FilePath);
    }

    // ── Async data loading ────────────────────────────────────

    private async Task LoadWaveformAsync(string filePath)
    {
        LoadingText.Visibility = Visibility.Visible;
        WaveformImage.Source   = null;
        // The ready flag is cleared first, so zoom and resize handlers do not render old arrays
        // while a load is in progress.
        _waveformReady = false;
        try
        {
            // Decoding runs on a thread-pool thread. The await resumes on the UI thread, so the
            // fields and controls below are only touched there.
            var (mins, maxs, rms, dur) = await Task.Run(() => ReadWave(filePath));
            _waveMin = mins; _waveMax = maxs; _waveRms = rms;
            // The measured length goes to the view model, and FileDuration prefers it over the
            // stored Duration whenever it is positive.
            _vm.ActualDuration = dur;
        }
        catch
        {
            // On any read error, the loading text becomes the message and the ready flag stays
            // false. Markers can still be placed using the stored duration.
            LoadingText.Text = "No se pudo leer el archivo de audio";
            return;
        }

        _waveformReady = true;
        LoadingText.Visibility = Visibility.Collapsed;
        RenderWaveform();
        // RenderWaveform already places markers and updates the zoom UI. UpdateMarkers also
        // refreshes the value texts.
        UpdateMarkers();
    }

    /// <summary>
    /// Reduces the whole file to fixed-length buckets. For each bucket it keeps the lowest and
    /// highest sample across all channels and the RMS of all its samples, and it also returns the
    /// file's length in seconds. It runs off the UI thread and touches no fields.
    /// </summary>
    private static (float[] mins, float[] maxs, float[] rms, float duration) ReadWave(string filePath)
    {
        using var reader = new AudioFileReader(filePath);
        float duration = (float)reader.TotalTime.TotalSeconds;
        int   channels = reader.WaveFormat.Channels;

        // Each bucket covers framesPerBucket frames, so at 44100 Hz that is 147 and one bucket is
        // 1/300 s.
        // Below 300 Hz the integer division gives 0, and Max keeps it at 1.
        int framesPerBucket = Math.Max(1, reader.WaveFormat.SampleRate / BucketsPerSecond);
        // Frames are counted as the byte length divided by the bytes per frame. For 32-bit float
        // stereo a frame is 8 bytes.
        long totalFrames = reader.Length / (reader.WaveFormat.BitsPerSample / 8 * channels);
        // This is a ceiling division, so a short final bucket still gets a slot. A 1000-frame file
        // at framesPerBucket 147 gives 7 buckets.
        int  buckets      = (int)Math.Max(1, (totalFrames + framesPerBucket - 1) / framesPerBucket);

        var mins = new float[buckets];
        var maxs = new float[buckets];
        var rmsArr = new float[buckets];

        // Each read asks for 64 buckets' worth of interleaved samples. Bucket boundaries are
        // tracked by frame count rather than by chunk, so a bucket can span two reads.
        var chunk    = new float[framesPerBucket * channels * 64];
        int bucket   = 0, inBucket = 0;
        // Min and max start at 0, so a bucket's min is never above 0 and its max never below 0.
        // The drawn span therefore always reaches the centre line.
        float curMin = 0, curMax = 0;
        double curSumSq = 0;

        int read;
        // Stops once every bucket slot is filled, even if the reader still has data, so the arrays
        // are never overrun.
        while (bucket < buckets && (read = reader.Read(chunk, 0, chunk.Length)) > 0)
        {
            // f moves one frame at a time. The f + channels bound skips a trailing partial frame
            // if a read ends in the middle of a frame.
            for (int f = 0; f + channels <= read && bucket < buckets; f += channels)
            {
                for (int c = 0; c < channels; c++)
                {
                    float v = chunk[f + c];
                    if (v < curMin) curMin = v;
                    if (v > curMax) curMax = v;
                    curSumSq += v * v;
                }

                if (++inBucket == framesPerBucket)
                {
                    mins[bucket] = curMin;
                    maxs[bucket] = curMax;
                    // The RMS covers every sample of every channel. With 147 stereo frames the
                    // divisor is 294.
                    rmsArr[bucket] = (float)Math.Sqrt(curSumSq / (inBucket * channels));
                    bucket++;
                    inBucket = 0;
                    curMin = curMax = 0;
                    curSumSq = 0;
                }
            }
        }

        // This flushes the short last bucket, which holds fewer than framesPerBucket frames. Its
        // RMS divides by the real count, so it is not diluted.
        if (inBucket > 0 && bucket < buckets)
        {
            mins[bucket] = curMin;
            maxs[bucket] = curMax;
            rmsArr[bucket] = (float)Math.Sqrt(curSumSq / (inBucket * channels));
        }

        return (mins, maxs, rmsArr, duration);
    }

    // ── Coordinates ───────────────────────────────────────────

    private double FileDuration =>
        _vm.ActualDuration > 0f ? _vm.ActualDuration : _vm.Duration;

    /// <summary>
    /// Maps a time to a canvas x: the time as a fraction of the file, minus the scroll offset,
    /// scaled by zoom and width. Example: 30 s of a 120 s file at zoom 2, offset 0.1 and width 800
    /// gives (0.25 - 0.1) × 2 × 800 = 240. With no duration or width it returns -9999, which puts
    /// markers far off the left edge.
    /// </summary>
    private double TimeToX(float seconds, double canvasWidth)
    {
        double dur = FileDuration;
        if (dur <= 0 || canvasWidth <= 0) return -9999;
        return (seconds / dur - _scrollOffset) * _zoomFactor * canvasWidth;
    }

    /// <summary>
    /// Inverse of TimeToX, clamped to 0..duration so that a drag past either edge pins to the start
    /// or the end of the file. Example: x 240 at width 800, zoom 2, offset 0.1 and 120 s gives
    /// (0.15 + 0.1) × 120 = 30 s.
    /// </summary>
    private float XToTime(double mouseX, double canvasWidth)
    {
        if (canvasWidth <= 0) return 0;
        double dur = FileDuration;
        return (float)Math.Clamp((mouseX / canvasWidth / _zoomFactor + _scrollOffset) * dur, 0, dur);
    }

    // ── Estilo Serato: cada barra es el PICO (mín→máx) del canal, y
    // por dentro cuelga una barra más clara del RMS (volumen promedio)
    // ── todo dibujado a píxeles reales.

    private const int WaveBg     = unchecked((int)0xFF0B0E0B);
    /// <summary>
    /// Each colour is a packed 0xAARRGGBB int written straight into Bgr32 pixels, and Lerp blends
    /// these values channel by channel.
    /// </summary>
    private const int WaveCenter = unchecked((int)0xFF23402A);
    private const int WaveGuide  = unchecked((int)0xFF151C16);
    private const int WavePeak   = unchecked((int)0xFF2E8B3E);   // cuerpo del pico
    private const int WavePeakHi = unchecked((int)0xFF43A047);   // borde del pico
    private const int WaveRms    = unchecked((int)0xFF8EDC91);   // RMS (volumen)

    // ── Zoom buttons ──────────────────────────────────────────

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Each step multiplies the zoom by 1.35, up to 50×. The offset is clamped again so the
        // resized viewport stays inside the file.
        _zoomFactor = Math.Min(50.0, _zoomFactor * 1.35);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, 1.0 - 1.0 / _zoomFactor));
        // Without waveform data only the markers move. RenderWaveform calls UpdateMarkerGeometry
        // itself when it runs.
        if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        // Zoom has a floor of 1×. At 1× the clamp bound 1 - 1/1 = 0 forces the offset back to the
        // start.
        _zoomFactor = Math.Max(1.0, _zoomFactor / 1.35);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, 1.0 - 1.0 / _zoomFactor));
        if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
    }

    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        _zoomFactor = 1.0;
        _scrollOffset = 0;
        if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
    }

    /// <summary>
    /// Zoom controls show only above about 1×. The 1.01 margin treats a factor left slightly above
    /// 1 by repeated multiply and divide as unzoomed.
    /// </summary>
    private void UpdateZoomUI()
    {
        bool zoomed = _zoomFactor > 1.01;
        ZoomBadge.Visibility = zoomed ? Visibility.Visible : Visibility.Collapsed;
        ZoomHint.Visibility  = zoomed ? Visibility.Visible : Visibility.Collapsed;
        ScrollIndicator.Visibility = zoomed ? Visibility.Visible : Visibility.Collapsed;
        WaveformScrollBar.Visibility = zoomed ? Visibility.Visible : Visibility.Collapsed;
        ZoomDisplayLabel.Text = $"{_zoomFactor:F1}×";
        if (!zoomed) return;

        ZoomLabel.Text = $"{_zoomFactor:F1}×";

        // sincronizar scrollbar
        double vp = 1.0 / _zoomFactor;
        WaveformScrollBar.Minimum = 0;
        WaveformScrollBar.Maximum = Math.Max(0, 1.0 - vp);
        WaveformScrollBar.ViewportSize = vp;
        WaveformScrollBar.SmallChange = vp * 0.1;
        WaveformScrollBar.LargeChange = vp;
        WaveformScrollBar.Value = _scrollOffset;

        // The custom indicator draws its thumb in pixels. Its width is the indicator width divided
        // by zoom, at least 4 px, and its left edge is at offset × width.
        double indW = ScrollIndicator.ActualWidth;
        // Before layout the width is 0, so the indicator is left unchanged.
        if (indW <= 0) return;
        double thumbW = indW / _zoomFactor;
        double thumbX = _scrollOffset * indW;
        ScrollThumb.Width = Math.Max(4, thumbW);
        Canvas.SetLeft(ScrollThumb, thumbX);
    }

    private void WaveformScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
        // The scrollbar value is clamped into the valid range before it is used.
        _scrollOffset = Math.Clamp(e.NewValue, 0, Math.Max(0, 1.0 - 1.0 / _zoomFactor));
        if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
    }

    // ── Renderer propio (WriteableBitmap a resolución nativa) ─
    private unsafe void RenderWaveform()
    {
        // Paints the visible slice of the bucket arrays into a new bitmap sized to the grid in
        // device pixels, one column per pixel, then repositions the markers and zoom UI. It
        // returns early if layout or data are missing. A later SizeChanged event or the end of
        // loading calls it again.
        if (_waveMax == null || _waveMin == null || _waveRms == null ||
            WaveformGrid.ActualWidth < 10 || WaveformGrid.ActualHeight < 10) return;

        // Applying the device scale makes the bitmap match physical pixels. A 600-unit grid at
        // 150% becomes 900 pixels wide.
        var dpi = VisualTreeHelper.GetDpi(this);
        int width  = Math.Max(1, (int)Math.Round(WaveformGrid.ActualWidth * dpi.DpiScaleX));
        int height = Math.Max(1, (int)Math.Round(WaveformGrid.ActualHeight * dpi.DpiScaleY));

        int total  = _waveMax.Length;
        // startBucket and bucketsPerPixel map columns to buckets. Example: 36000 buckets (two
        // minutes), zoom 2, offset 0.25 and width 900 give a start of 9000 and 20 buckets per
        // pixel.
        double startBucket = _scrollOffset * total;
        double bucketsPerPixel = (total / _zoomFactor) / width;
        // mid is the centre row. half leaves 6% headroom, so full-scale peaks stop short of the
        // top and bottom edges.
        double mid  = (height - 1) / 2.0;
        double half = mid * 0.94;

        var wb = new WriteableBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                                     PixelFormats.Bgr32, null);
        wb.Lock();
        int* pix = (int*)wb.BackBuffer;
        // The stride is reported in bytes. Dividing by 4 gives it in ints, one per Bgr32 pixel.
        int stride = wb.BackBufferStride / 4;

        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pix[y * stride + x] = WaveBg;

        // líneas guía ±50%, como Serato
        foreach (double dy in new[] { mid - half * 0.5, mid + half * 0.5 })
        {
            int y = (int)Math.Round(dy);
            // The unsigned cast rejects negative rows and rows at or past the height in a single
            // test.
            if ((uint)y < height)
                for (int x = 0; x < width; x++) pix[y * stride + x] = WaveGuide;
        }

        for (int x = 0; x < width; x++)
        {
            // Each column covers buckets [first, end). When zoomed past one bucket per pixel that
            // range would be empty, so it is widened to one bucket. Columns past the data stop the
            // loop.
            int firstBucket = (int)Math.Floor(startBucket + x * bucketsPerPixel);
            int endBucket = (int)Math.Floor(startBucket + (x + 1) * bucketsPerPixel);
            if (endBucket <= firstBucket) endBucket = firstBucket + 1;
            if (firstBucket >= total) break;
            firstBucket = Math.Max(0, firstBucket); endBucket = Math.Min(total, endBucket);

            // mn and mx start at 0, as in ReadWave, so the span always includes the centre.
            float mn = 0f, mx = 0f;
            double sumSq = 0;
            for (int k = firstBucket; k < endBucket; k++)
            {
                if (_waveMin[k] < mn) mn = _waveMin[k];
                if (_waveMax[k] > mx) mx = _waveMax[k];
                sumSq += _waveRms[k] * _waveRms[k];
            }
            // The pooled RMS is the square root of the mean of the squared bucket RMS values. This
            // equals the RMS of all the combined samples when the buckets are the same size.
            float rms = (float)Math.Sqrt(sumSq / (endBucket - firstBucket));

            // The peak bar runs from the max (upper row) to the min (lower row). Both are clamped
            // to ±1, so clipped samples do not spill past the headroom.
            FillSpan(pix, stride, height, x, mid - Math.Min(1f,  mx) * half, mid - Math.Max(-1f, mn) * half, WavePeak, WavePeakHi);

            // The RMS bar is symmetric around the centre and capped at the larger peak magnitude,
            // so it never sticks out of the peak bar.
            double rmsHalf = Math.Min(rms, Math.Max(mx, -mn)) * half;
            FillSpan(pix, stride, height, x, mid - rmsHalf, mid + rmsHalf, WaveRms, WaveRms);
        }

        // The centre line is drawn last and only over background or guide pixels, so waveform bars
        // keep their colour where they cross it.
        int midY = (int)Math.Round(mid);
        for (int x = 0; x < width; x++)
        {
            int i = midY * stride + x;
            if (pix[i] == WaveBg || pix[i] == WaveGuide) pix[i] = WaveCenter;
        }

        // The whole bitmap is marked dirty because every pixel was rewritten, and a new bitmap is
        // built on each call.
        wb.AddDirtyRect(new Int32Rect(0, 0, width, height));
        wb.Unlock();

        WaveformImage.Source = wb;
        UpdateMarkerGeometry();
        UpdateZoomUI();
    }

    /// <summary>
    /// Fills one column between two fractional rows and blends the partly covered end rows by
    /// coverage. The colour shifts from color to edgeColor over the outer 40% of the span's half
    /// height.
    /// </summary>
    private static unsafe void FillSpan(int* pix, int stride, int h, int x,
                                        double top, double bottom, int color, int edgeColor)
    {
        // Top and bottom may be given in either order.
        if (bottom < top) { (top, bottom) = (bottom, top); }
        // Spans thinner than one pixel are widened to exactly one pixel around their centre, so a
        // quiet bucket still draws a visible dot.
        if (bottom - top < 1.0) { double m = (top + bottom) / 2.0; top = m - 0.5; bottom = m + 0.5; }

        int y0 = Math.Max(0, (int)Math.Floor(top));
        int y1 = Math.Min(h - 1, (int)Math.Ceiling(bottom));
        double half = (bottom - top) / 2.0;
        double mid = (top + bottom) / 2.0;

        for (int y = y0; y <= y1; y++)
        {
            // cov is the part of row y the span covers, and partly covered rows are blended with
            // the existing pixel. Example: a top of 10.3 gives row 10 a coverage of 0.7.
            double cov = Math.Min(y + 1.0, bottom) - Math.Max(y, top);
            if (cov <= 0) continue;
            // dist is 0 at the span's centre and 1 at its ends. Below 0.6 the body colour is used,
            // and from 0.6 to 1 it blends linearly toward the edge colour.
            double dist = half > 0 ? Math.Abs(y + 0.5 - mid) / half : 0;
            int c = Lerp(color, edgeColor, Math.Clamp((dist - 0.6) / 0.4, 0, 1));
            int idx = y * stride + x;
            pix[idx] = cov >= 1.0 ? c : Lerp(pix[idx], c, cov);
        }
    }

    /// <summary>
    /// Blends two packed colours per 8-bit channel, with t as the weight of b. The result is always
    /// opaque.
    /// </summary>
    private static int Lerp(int a, int b, double t)
    {
        int Ch(int shift) => (int)Math.Round(((a >> shift) & 0xFF) * (1 - t) + ((b >> shift) & 0xFF) * t);
        return unchecked((int)0xFF000000) | (Ch(16) << 16) | (Ch(8) << 8) | Ch(0);
    }

    /// <summary>
    /// Resizing needs a full re-render because the bitmap is built at a fixed pixel size. Markers
    /// are moved even when no waveform is loaded.
    /// </summary>
    private void WaveformGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_waveformReady) RenderWaveform();
        UpdateMarkerGeometry();
    }

    private void UpdateMarkers()
    {
        RefreshDisplays();
        UpdateMarkerGeometry();
    }

    /// <summary>
    /// Writes the marker times and fade text from the view model. The checkbox handlers are
    /// detached while IsChecked is set, so syncing from the model does not call EchoTail_Changed,
    /// which would call this method again.
    /// </summary>
    private void RefreshDisplays()
    {
        CueInValueBlock.Text  = Fmt(_vm.CueIn);
        CueOutValueBlock.Text = _vm.CueOut > 0 ? Fmt(_vm.CueOut) : "—";
        EchoTailCheck.Checked   -= EchoTail_Changed;
        EchoTailCheck.Unchecked -= EchoTail_Changed;
        EchoTailCheck.IsChecked  = _vm.EchoTailMode;
        EchoTailCheck.Checked   += EchoTail_Changed;
        EchoTailCheck.Unchecked += EchoTail_Changed;

        IntroValueBlock.Text  = _vm.IntroEnd > 0 ? Fmt(_vm.IntroEnd) : "—";
        // The intro window shown is the span from cue in to intro end, never less than zero.
        IntroWindowBlock.Text = _vm.IntroEnd > 0
            ? $"{Math.Max(0, _vm.IntroEnd - _vm.CueIn):0.0} s para el sweeper"
            : "Sin marcar: no lleva sweeper";

        // The end is cue out plus the fade. With no cue out there is no end to show.
        float end = _vm.CueOut > 0 ? _vm.CueOut + _vm.FadeOut : 0;
        EndValueBlock.Text = end > 0 ? Fmt(end) : "—";

        FadeOutValueBlock.Text = _vm.EchoTailMode
            ? (_vm.FadeOut > 0 ? $"Eco: {_vm.FadeOut:F1}s sin atenuar" : "Eco hasta el final")
            : (_vm.FadeOut > 0 ? $"Fade: {_vm.FadeOut:F1}s" : "Sin fade");
    }

    /// <summary>
    /// Places each marker's line, handle and label on the overlay canvas using the current zoom and
    /// scroll, and shows or hides the intro and fade zones. When zoomed in, positions can fall
    /// outside the canvas, and nothing here clips them.
    /// </summary>
    private void UpdateMarkerGeometry()
    {
        double cw = MarkerCanvas.ActualWidth;
        double ch = MarkerCanvas.ActualHeight;
        // Requires a positive stored Duration. The measured ActualDuration alone does not pass
        // this check.
        if (cw < 10 || ch < 10 || _vm.Duration <= 0) return;

        double cueInX = TimeToX(_vm.CueIn, cw);
        SetMarkerX(CueInLine, CueInHandle, CueInLabel, cueInX, ch);
        CueInLabelText.Text = Fmt(_vm.CueIn);

        bool showIntro = _vm.IntroEnd > 0;
        IntroLine.Visibility = IntroHandle.Visibility = IntroLabel.Visibility = IntroZone.Visibility =
            showIntro ? Visibility.Visible : Visibility.Collapsed;
        if (showIntro)
        {
            double introX = TimeToX(_vm.IntroEnd, cw);
            SetMarkerX(IntroLine, IntroHandle, IntroLabel, introX, ch);
            IntroLabelText.Text = Fmt(_vm.IntroEnd);

            // Franja entre Cue In y el final de la intro — es el audio que
            // suena mientras corre el sweeper.
            Canvas.SetLeft(IntroZone, Math.Min(cueInX, introX));
            IntroZone.Width  = Math.Abs(introX - cueInX);
            IntroZone.Height = ch;
        }

        if (_vm.CueOut > 0)
        {
            double cueOutX = TimeToX(_vm.CueOut, cw);
            SetMarkerX(CueOutLine, CueOutHandle, CueOutLabel, cueOutX, ch);
            CueOutLabelText.Text = Fmt(_vm.CueOut);
            CueOutLine.Visibility = CueOutHandle.Visibility = CueOutLabel.Visibility = Visibility.Visible;

            // The end marker sits at cue out plus the fade, so it moves along with cue out unless
            // the fade length changes.
            float endTime = _vm.CueOut + _vm.FadeOut;
            double endX = TimeToX(endTime, cw);
            SetMarkerX(EndLine, EndHandle, EndLabel, endX, ch);
            EndLabelText.Text = Fmt(endTime);
            EndLine.Visibility = EndHandle.Visibility = EndLabel.Visibility = Visibility.Visible;

            // The fade zone appears only when the end is to the right of cue out, which means
            // FadeOut is positive.
            double w = endX - cueOutX;
            if (w > 0)
            {
                Canvas.SetLeft(FadeZone, cueOutX);
                FadeZone.Width  = w;
                FadeZone.Height = ch;
                FadeZone.Visibility = Visibility.Visible;
            }
            else FadeZone.Visibility = Visibility.Collapsed;
        }
        else
        {
            CueOutLine.Visibility = CueOutHandle.Visibility = CueOutLabel.Visibility = Visibility.Collapsed;
            EndLine.Visibility    = EndHandle.Visibility    = EndLabel.Visibility    = Visibility.Collapsed;
            FadeZone.Visibility   = Visibility.Collapsed;
        }

        UpdateZoomUI();
    }

    /// <summary>
    /// The line starts at x, the handle's left edge is 5 units to its left, and the label is 4
    /// units to its right.
    /// </summary>
    private static void SetMarkerX(Line line, Polygon handle, Border label, double x, double canvasH)
    {
        Canvas.SetLeft(line, x);  line.Y2 = canvasH;
        Canvas.SetLeft(handle, x - 5);
        Canvas.SetLeft(label, x + 4);
    }

    // ── Mouse on waveform (drag markers + zoom + pan) ─────────

    private void Waveform_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click resets zoom and scroll and starts no drag. The first click of the pair
        // has already begun a drag through the code below.
        if (e.ClickCount == 2)
        {
            _zoomFactor = 1.0; _scrollOffset = 0;
            if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
            return;
        }

        double mouseX = e.GetPosition(WaveformGrid).X;
        double cw     = WaveformGrid.ActualWidth;
        if (cw <= 0 || _vm.Duration <= 0) return;

        double inX    = TimeToX(_vm.CueIn, cw);
        // -99 puts absent markers well off the canvas, so they can never be within the 10-pixel
        // hit distance of a click.
        double outX   = _vm.CueOut > 0 ? TimeToX(_vm.CueOut, cw) : -99;
        double endX   = _vm.CueOut > 0 ? TimeToX(_vm.CueOut + _vm.FadeOut, cw) : -99;
        double introX = _vm.IntroEnd > 0 ? TimeToX(_vm.IntroEnd, cw) : -99;

        // Precedence: Alt always moves the intro. Otherwise a click within 10 px of a marker grabs
        // it, checking intro, end, cue out and cue in in that order. Failing that, Ctrl moves cue
        // in, Shift moves the end, and a plain click moves cue out to the pointer.
        const double hit = 10;
        if (_vm.SupportsIntro && (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)))
            _dragging = DragTarget.Intro;
        else if (_vm.SupportsIntro && Math.Abs(mouseX - introX) < hit) _dragging = DragTarget.Intro;
        else if (Math.Abs(mouseX - endX) < hit) _dragging = DragTarget.End;
        else if (Math.Abs(mouseX - outX) < hit) _dragging = DragTarget.CueOut;
        else if (Math.Abs(mouseX - inX)  < hit) _dragging = DragTarget.CueIn;
        else if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) _dragging = DragTarget.CueIn;
        else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) _dragging = DragTarget.End;
        else _dragging = DragTarget.CueOut;

        // Capturing the mouse keeps move and up events coming when the pointer leaves the grid.
        // The first ApplyDrag call moves the marker to the click point at once.
        WaveformGrid.CaptureMouse();
        ApplyDrag(mouseX);
    }

    private void Waveform_MouseMove(object sender, MouseEventArgs e)
    {
        // Right-button panning takes priority over a marker drag. The offset moves by the drag
        // distance as a fraction of the width, divided by zoom, and dragging right shows earlier
        // audio. Example: 200 px to the right on 800 px at 2× moves the offset back by 0.125.
        if (_rightHeld && _zoomFactor > 1.0)
        {
            double dx = e.GetPosition(WaveformGrid).X - _panStartX;
            double cw = WaveformGrid.ActualWidth;
            if (cw > 0)
            {
                _scrollOffset = Math.Clamp(
                    _panStartOffset - (dx / cw) / _zoomFactor,
                    0, Math.Max(0, 1.0 - 1.0 / _zoomFactor));
                if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
            }
        }
        else if (_dragging != DragTarget.None)
        {
            ApplyDrag(e.GetPosition(WaveformGrid).X);
        }
    }

    private void Waveform_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Ends any drag and releases the capture taken in Waveform_MouseDown.
        _dragging = DragTarget.None;
        WaveformGrid.ReleaseMouseCapture();
    }

    /// <summary>
    /// Zooms around the pointer by shifting the offset so the time under the cursor stays in place.
    /// Example: with the pointer at 0.5 of the width and zoom going from 1 to 1.35, the offset
    /// grows by 0.5 × (1 - 0.7407) ≈ 0.13.
    /// </summary>
    private void WaveformGrid_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Max(1, …) avoids dividing by a zero width before layout.
        double mouseNorm = e.GetPosition(WaveformGrid).X / Math.Max(1, WaveformGrid.ActualWidth);
        double oldZoom = _zoomFactor;
        _zoomFactor = e.Delta > 0
            ? Math.Min(50.0, _zoomFactor * 1.35)
            : Math.Max(1.0,  _zoomFactor / 1.35);
        _scrollOffset += mouseNorm * (1.0 / oldZoom - 1.0 / _zoomFactor);
        _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, 1.0 - 1.0 / _zoomFactor));
        if (_waveformReady) RenderWaveform(); else UpdateMarkerGeometry();
        // Marking the event handled stops it from routing further up the element tree.
        e.Handled = true;
    }

    private void Waveform_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Panning starts only when zoomed in and no marker drag is active. It records the start
        // point and offset for Waveform_MouseMove.
        if (_zoomFactor <= 1.0 || _dragging != DragTarget.None) return;
        _rightHeld     = true;
        _panStartX     = e.GetPosition(WaveformGrid).X;
        _panStartOffset = _scrollOffset;
        e.Handled = true;
    }

    private void Waveform_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        => _rightHeld = false;

    /// <summary>
    /// Converts the pointer position to a time, writes it to the marker being dragged, then
    /// refreshes the text and geometry.
    /// </summary>
    private void ApplyDrag(double mouseX)
    {
        double cw = WaveformGrid.ActualWidth;
        if (cw <= 0) return;
        float time = XToTime(mouseX, cw);

        // Cue in is set directly. The intro end is never placed before cue in. The end marker only
        // changes the fade length, which never goes below 0.
        if (_dragging == DragTarget.CueIn)
            _vm.CueIn = time;
        else if (_dragging == DragTarget.CueOut)
        {
            // Moving cue out keeps the end where it was by adjusting the fade. With cue out 180
            // and fade 5, dragging to 178 gives a fade of 7. With no cue out yet, the end is set
            // 2.5 s after the new point unless a fade over 0.1 s already exists. Dragging past the
            // end clamps the fade to 0.
            float oldCueOut = _vm.CueOut;
            float oldEnd   = oldCueOut > 0 ? oldCueOut + _vm.FadeOut : time + (_vm.FadeOut > 0.1f ? _vm.FadeOut : 2.5f);
            _vm.CueOut     = time;
            _vm.FadeOut    = Math.Max(0f, oldEnd - time);
        }
        else if (_dragging == DragTarget.End)
            _vm.FadeOut = Math.Max(0f, time - _vm.CueOut);
        else if (_dragging == DragTarget.Intro)
            _vm.IntroEnd = Math.Max(time, _vm.CueIn);

        RefreshDisplays();
        UpdateMarkerGeometry();
    }

    // ── Preview ───────────────────────────────────────────────

    private void PreviewFromCueIn_Click(object sender, RoutedEventArgs e)
        => StartPreview(_vm.CueIn);

    /// <summary>
    /// Starts three seconds before cue out, or at 0 if cue out is under 3 s.
    /// </summary>
    private void PreviewFromCueOut_Click(object sender, RoutedEventArgs e)
        => StartPreview(Math.Max(0, _vm.CueOut - 3));

    /// <summary>
    /// Starts three seconds before the end point, or at 0 if that would be negative.
    /// </summary>
    private void PreviewFromEnd_Click(object sender, RoutedEventArgs e)
        => StartPreview(Math.Max(0, _vm.CueOut + _vm.FadeOut - 3));

    /// <summary>
    /// Replaces any running preview, opens a separate reader at the requested offset and plays it,
    /// then the timer tracks the position. On any failure it tears down what was created and shows
    /// the message.
    /// </summary>
    private void StartPreview(float fromSeconds)
    {
        StopPreview();
        // If the file is missing, nothing starts and no message is shown.
        if (!File.Exists(_vm.FilePath)) return;

        try
        {
            _previewReader = new AudioFileReader(_vm.FilePath)
                { CurrentTime = TimeSpan.FromSeconds(fromSeconds) };
            _previewWave   = new WaveOutEvent { DesiredLatency = 200 };
            _previewWave.Init(_previewReader);
            // PlaybackStopped may be raised off the UI thread, so the UI work is marshalled
            // through the Dispatcher. A stop from an earlier preview leaves the current one alone.
            var wave = _previewWave;
            _previewWave.PlaybackStopped += (_, _) =>
                Dispatcher.BeginInvoke(() => { if (wave != _previewWave) return; StopPreviewTimer(); HidePlayhead(); });
            _previewWave.Play();
            // The playhead timer starts only after Play returns without throwing.
            StartPreviewTimer();
        }
        catch (Exception ex)
        {
            StopPreview();
            StatusBlock.Text = "Error al reproducir: " + ex.Message;
            StatusBlock.Foreground = Brushes.Red;
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => StopPreview();

    /// <summary>
    /// Every step is null-conditional, so this can be called with nothing playing. It runs before
    /// each new preview and when the window closes.
    /// </summary>
    private void StopPreview()
    {
        // Stopping the timer first means no further ticks read a reader that is being disposed.
        StopPreviewTimer();
        _previewWave?.Stop();
        _previewWave?.Dispose();   _previewWave   = null;
        _previewReader?.Dispose(); _previewReader = null;
        HidePlayhead();
    }

    /// <summary>
    /// Every 50 ms on the UI thread, moves the playhead to the reader's current position using the
    /// same mapping as the markers, so it follows zoom and scroll.
    /// </summary>
    private void StartPreviewTimer()
    {
        _previewTimer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(50) };
        _previewTimer.Tick += (_, _) =>
        {
            if (_previewReader == null) return;
            double elapsed = _previewReader.CurrentTime.TotalSeconds;
            double cw = MarkerCanvas.ActualWidth;
            double x  = TimeToX((float)elapsed, cw);
            Canvas.SetLeft(PlayheadLine, x);
            PlayheadLine.Y2 = MarkerCanvas.ActualHeight;
            PlayheadLine.Visibility = Visibility.Visible;
        };
        _previewTimer.Start();
    }

    private void StopPreviewTimer()
    {
        _previewTimer?.Stop();
        _previewTimer = null;
    }

    private void HidePlayhead()
        => PlayheadLine.Visibility = Visibility.Collapsed;

    // ── Clear buttons ─────────────────────────────────────────

    private void ClearCueIn_Click(object sender, RoutedEventArgs e)
        { _vm.CueIn = 0f; RefreshDisplays(); UpdateMarkerGeometry(); }

    /// <summary>
    /// Clearing cue out also clears the fade, so the end marker disappears with it.
    /// </summary>
    private void ClearCueOut_Click(object sender, RoutedEventArgs e)
        { _vm.CueOut = 0f; _vm.FadeOut = 0f; RefreshDisplays(); UpdateMarkerGeometry(); }

    /// <summary>
    /// Setting the fade to 0 moves the end onto cue out.
    /// </summary>
    private void ClearEnd_Click(object sender, RoutedEventArgs e)
        { _vm.FadeOut = 0f; RefreshDisplays(); UpdateMarkerGeometry(); }

    private void MarkIntroHere_Click(object sender, RoutedEventArgs e)
    {
        // The intro can only be marked at the live position while a preview is playing. The stored
        // time is kept no earlier than cue in.
        if (_previewReader is null || _previewWave?.PlaybackState != PlaybackState.Playing)
        {
            StatusBlock.Text = "Pre-escucha la canción y presiona «Marcar aquí» justo cuando entra la voz";
            return;
        }
        _vm.IntroEnd = Math.Max((float)_previewReader.CurrentTime.TotalSeconds, _vm.CueIn);
        RefreshDisplays();
        UpdateMarkerGeometry();
    }

    private void ClearIntro_Click(object sender, RoutedEventArgs e)
    {
        _vm.IntroEnd = 0f;
        RefreshDisplays();
        UpdateMarkerGeometry();
    }

    private void SweeperMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A SelectedIndex of -1 means nothing is selected and is ignored.
        if (SweeperModeCombo.SelectedIndex >= 0)
            _vm.SweeperMode = (IntroSweeperMode)SweeperModeCombo.SelectedIndex;
    }

    private void EchoTail_Changed(object sender, RoutedEventArgs e)
    {
        // Runs only for user changes, because RefreshDisplays detaches this handler while syncing.
        _vm.EchoTailMode = EchoTailCheck.IsChecked == true;
        RefreshDisplays();
        UpdateMarkerGeometry();
    }

    // ── Save ──────────────────────────────────────────────────

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the save so a second save cannot start. Success is judged
        // by whether the view model's status message starts with "Error".
        SaveBtn.IsEnabled = false;
        StatusBlock.Text = "Guardando…";
        StatusBlock.Foreground = Brushes.Gray;
        await _vm.SaveAsync();
        bool ok = !_vm.StatusMessage.StartsWith("Error");
        StatusBlock.Text = ok ? "✔ Guardado" : _vm.StatusMessage;
        StatusBlock.Foreground = ok ? Brushes.LightGreen : Brushes.Red;
        SaveBtn.IsEnabled = true;
    }

    // ── Drag / Close ──────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragMove(); }

    /// <summary>
    /// The preview is stopped before closing. OnClosed also stops it, which covers closes that do
    /// not go through this button.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { StopPreview(); Close(); }

    protected override void OnClosed(EventArgs e) { StopPreview(); base.OnClosed(e); }

    // ── Auto-detect ───────────────────────────────────────────

    private async void AutoDetect_Click(object sender, RoutedEventArgs e)
    {
        // Needs a loaded waveform and an existing file, otherwise the click does nothing.
        if (!_waveformReady || !File.Exists(_vm.FilePath)) return;

        // Threshold boxes that cannot be parsed fall back to -25, -15 and -30 dB.
        if (!double.TryParse(StartThreshBox.Text, out double startDb)) startDb = -25;
        if (!double.TryParse(MixThreshBox.Text, out double mixDb)) mixDb = -15;
        if (!double.TryParse(EndThreshBox.Text, out double endDb)) endDb = -30;

        AutoDetectBtn.IsEnabled = false;
        StatusBlock.Text = "Analizando audio…";
        StatusBlock.Foreground = Brushes.Gray;

        try
        {
            string path = _vm.FilePath;
            // Thresholds are converted to linear RMS levels before the scan. -20 dB gives 0.1.
            float startAmpl = DbToAmplitude(startDb);
            float mixAmpl   = DbToAmplitude(mixDb);
            float endAmpl   = DbToAmplitude(endDb);

            // The scan runs on a worker thread, and the lambda reads only locals, not the view
            // model.
            var (detectedStart, detectedMix, detectedEnd) =
                await Task.Run(() => DetectCuePoints(path, startAmpl, mixAmpl, endAmpl));

            // Cue in is always replaced. Cue out and the fade are replaced only when a mix point
            // was found before the end, and the fade is kept at least 0.1 s.
            _vm.CueIn = detectedStart;
            if (detectedMix > 0 && detectedEnd > detectedMix)
            {
                _vm.CueOut  = detectedMix;
                _vm.FadeOut = Math.Max(0.1f, detectedEnd - detectedMix);
            }

            RefreshDisplays();
            UpdateMarkerGeometry();
            StatusBlock.Text = "Guardando…";
            StatusBlock.Foreground = Brushes.Gray;
            // The detected values are saved right away. If the save fails, the values stay on
            // screen and the error is shown in orange-red.
            await _vm.SaveAsync();
            bool ok = !_vm.StatusMessage.StartsWith("Error");
            StatusBlock.Text = ok ? "✔ Detectado y guardado" : "Detectado — " + _vm.StatusMessage;
            StatusBlock.Foreground = ok ? Brushes.LightGreen : Brushes.OrangeRed;
        }
        catch (Exception ex)
        {
            StatusBlock.Text = "Error al detectar: " + ex.Message;
            StatusBlock.Foreground = Brushes.Red;
        }
        finally
        {
            // Re-enabled whether detection succeeded or threw.
            AutoDetectBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Converts dB to a linear level as 10^(dB/20), so -6 dB ≈ 0.5.
    /// </summary>
    private static float DbToAmplitude(double db) => (float)Math.Pow(10, db / 20.0);

    /// <summary>
    /// Scans the file in 50 ms windows and takes each window's RMS across all channels. Cue in is
    /// the first window at or above the start level, moved back 50 ms. The end is 0.1 s after the
    /// last window at or above the end level. Cue out is the last window up to that end that
    /// reaches the mix level.
    /// </summary>
    private static (float cueIn, float cueOut, float fadeEnd)
        DetectCuePoints(string filePath, float startThresh, float mixThresh, float endThresh)
    {
        using var reader = new AudioFileReader(filePath);
        int    sampleRate = reader.WaveFormat.SampleRate;
        int    channels   = reader.WaveFormat.Channels;
        // windowSize is a twentieth of a second in frames, 2205 at 44.1 kHz. hopSec is that length
        // in seconds, 0.05.
        int    windowSize = sampleRate / 20;
        float  hopSec     = (float)windowSize / sampleRate;
        float  totalDur   = (float)reader.TotalTime.TotalSeconds;

        var buf = new float[windowSize * channels];
        var rms = new List<(float time, float rms)>();
        float time = 0;
        int read;
        while ((read = reader.Read(buf, 0, buf.Length)) > 0)
        {
            float sum = 0;
            for (int i = 0; i < read; i++) sum += buf[i] * buf[i];
            // The RMS divides by the samples actually read, so a short final window is not
            // diluted. Its start time still advances in whole hops.
            rms.Add((time, MathF.Sqrt(sum / read)));
            time += hopSec;
        }

        float cueIn = 0;
        foreach (var (t, r) in rms)
            if (r >= startThresh) { cueIn = Math.Max(0, t - 0.05f); break; }

        // If no window reaches the end level, the end defaults to the full file length.
        float fadeEnd = totalDur;
        for (int i = rms.Count - 1; i >= 0; i--)
            if (rms[i].rms >= endThresh)
            { fadeEnd = Math.Min(totalDur, rms[i].time + 0.1f); break; }

        float cueOut = 0;
        for (int i = rms.Count - 1; i >= 0; i--)
        {
            var (t, r) = rms[i];
            if (t > fadeEnd) continue;
            if (r >= mixThresh) { cueOut = t; break; }
        }
        // A cue out at or before cue in, or not before the end, is returned as 0. The caller
        // treats 0 as no mix point found.
        if (cueOut <= cueIn || cueOut >= fadeEnd) cueOut = 0;

        return (cueIn, cueOut, fadeEnd);
    }

    /// <summary>
    /// Formats as minutes:seconds.tenths. Minutes do not wrap at 60, so 3725.4 s shows as 62:05.4.
    /// </summary>
    private static string Fmt(float s)
    {
        var ts = TimeSpan.FromSeconds(s);
        return $"{(int)ts.TotalMinutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds / 100}";
    }

}

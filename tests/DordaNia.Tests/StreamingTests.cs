/*
 * Starts a real streaming server process on a free loopback port, using a config template in which
 * the port, folder and password are substituted, and reads its public status page to see what
 * StreamingService did. Each test class instance gets its own server and folder, and both are torn
 * down on dispose. One test sends a tone as MP3, checks the mount, the stream bytes and the title,
 * then stops. The other shows that a rejected source password makes start fail.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DordaNia.Core.Audio.Network;
using DordaNia.Core.Models;
using NAudio.Wave;

namespace DordaNia.Tests;

/// <summary>StreamingService's MP3 path against a real icecast2 (Debian package) on 127.0.0.1.</summary>
public class StreamingTests : IDisposable
{
    /// <summary>
    /// The source password substituted into the server config. The failure test passes a different
    /// one.
    /// </summary>
    private const string Password = "hackme-test";
    /// <summary>
    /// The short timeout keeps Status from hanging on a server that is not answering.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string _dir = TestAudio.TempDir();
    private readonly int _port;
    private readonly Process _icecast;

    public StreamingTests()
    {
        // Binding to port 0 gets a free port from the OS. The port is released again so the server
        // can take it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        _port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // icecast2 writes its logs after dropping to nobody, so the folder must be writable by all.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(_dir, (UnixFileMode)0b111_111_111);
        string config = Path.Combine(_dir, "icecast.xml");
        File.WriteAllText(config, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "icecast.xml"))
            .Replace("PORT", _port.ToString()).Replace("DIR", _dir).Replace("PASSWORD", Password));
        _icecast = Process.Start(new ProcessStartInfo("icecast2", $"-c {config}") { RedirectStandardError = true })!;
        // Blocks until the status page answers, failing after the 8 s limit in Until.
        Until(() => Status() != null, "icecast2 did not start");
    }

    public void Dispose()
    {
        // Errors are ignored because the process may already have exited.
        try { _icecast.Kill(); _icecast.WaitForExit(5000); } catch { }
        _icecast.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    private EncoderServer Server(string password) => new()
    {
        Host = "127.0.0.1", Port = _port, Password = password, MountPoint = "test.mp3",
        AudioSource = AudioSourceType.Mix, Type = EncoderType.Icecast, AudioFormat = "MP3", Bitrate = 128
    };

    private string? Status()
    {
        // Any failure, including a refused connection, returns null, so callers can poll until the
        // page exists.
        try { return Http.GetStringAsync($"http://127.0.0.1:{_port}/status-json.xsl").Result; }
        catch { return null; }
    }

    private static void Until(Func<bool> cond, string what)
    {
        // Checks every 100 ms and fails with the given message after 8 seconds.
        for (var sw = Stopwatch.StartNew(); !cond(); Thread.Sleep(100))
            Assert.True(sw.ElapsedMilliseconds < 8000, what);
    }

    [Fact]
    public async Task Mix_mp3_stream_shows_mount_and_title_and_ends_on_stop()
    {
        using var svc = new StreamingService();
        var format = new WaveFormat(44100, 16, 2);
        Assert.True(await svc.StartAsync(Server(Password), format), svc.LastError);
        Assert.True(svc.IsStreaming);

        using (var wav = new WaveFileReader(TestAudio.WriteTone(Path.Combine(_dir, "tone.wav"), 1)))
        {
            var pcm = new byte[wav.Length];
            wav.ReadExactly(pcm);
            // One second of tone PCM is sent, enough for the server to list the mount and hold a
            // burst for a listener.
            svc.FeedAudio(pcm, 0, pcm.Length);
        }
        Until(() => Status()?.Contains($"/test.mp3\"") == true, "mount not listed");
        // A listener gets the encoded tone from the server's burst: it starts on an MP3 frame sync.
        using (var listen = await Http.GetStreamAsync($"http://127.0.0.1:{_port}/test.mp3"))
        {
            var head = new byte[2];
            await listen.ReadExactlyAsync(head);
            // An MP3 frame header starts with eleven set bits: all of the first byte and the top
            // three of the second.
            Assert.True(head[0] == 0xFF && (head[1] & 0xE0) == 0xE0, $"no MP3 frame sync: {head[0]:X2}{head[1]:X2}");
        }

        await svc.UpdateMetadataAsync("Artista", "Canción");
        // The status page shows the metadata as artist and title joined by " - ".
        Until(() => Status()?.Contains("\"title\":\"Artista - Canción\"") == true, "title not shown");

        svc.Stop();
        Assert.False(svc.IsStreaming);
        // The mount disappears from the status page once Stop has closed the source connection.
        Until(() => Status()?.Contains("/test.mp3\"") == false, "mount still listed after Stop");
    }

    [Fact]
    public async Task Wrong_source_password_fails_start_without_error_text()
    {
        using var svc = new StreamingService();
        Assert.False(await svc.StartAsync(Server("wrong"), new WaveFormat(44100, 16, 2)));
        Assert.False(svc.IsStreaming);
        Assert.Null(svc.LastError); // a rejected handshake returns false and leaves LastError as it was
        Assert.DoesNotContain("/test.mp3", Status());
    }
}

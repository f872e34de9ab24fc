namespace DordaNia.Core.Models;

/// <summary>One streaming server the encoder sends to.</summary>
public class EncoderServer
{
    public string Name { get; set; } = "Stream";
    public EncoderType Type { get; set; } = EncoderType.Icecast;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 8000;
    public string Password { get; set; } = string.Empty;
    public string MountPoint { get; set; } = "/live";
    public int Bitrate { get; set; } = 128;
    /// <summary>"MP3", "AAC" or "AAC+".</summary>
    public string AudioFormat { get; set; } = "MP3";
    public bool IsEnabled { get; set; } = true;
    public bool AutoConnect { get; set; }
    public string Genre { get; set; } = string.Empty;
    public string WebUrl { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public AudioSourceType AudioSource { get; set; } = AudioSourceType.Mix;
    /// <summary>WASAPI capture device for line input; null = the default device.</summary>
    public string? AudioDeviceId { get; set; }
    public bool SendIcyMetadata { get; set; } = true;
    /// <summary>0 or less keeps the capture rate.</summary>
    public int SampleRate { get; set; }
}

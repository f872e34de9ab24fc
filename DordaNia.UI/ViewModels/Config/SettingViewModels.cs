/*
 * Wraps configuration model objects so WPF can bind to them, with two small records for device
 * pickers whose ToString yields only the name. Each view-model holds one model instance and does
 * not copy it. Every setter writes straight into that instance and then calls OnPropertyChanged
 * for the property and for any computed property that reads the same field. Edits in the UI
 * therefore reach the model at once, and the model can be read back through GetEntry or GetServer.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using DordaNia.Core;
using DordaNia.Core.Models;
using DordaNia.Data.Repositories;
using DordaNia.UI.Services;
using DordaNia.UI.Views.Dialogs;
using NAudio.CoreAudioApi;

namespace DordaNia.UI.ViewModels.Config;

/// <summary>
/// Pairs a device index with its name. ToString returns only Name, so a combo box with no item
/// template shows just the name while the index stays available for selection.
/// </summary>
public record AudioDeviceItem(int Index, string Name)
{
    public override string ToString() => Name;
}

/// <summary>For the WASAPI device picker.</summary>
public record WasapiDeviceItem(string Id, string Name)
{
    /// <summary>
    /// As with AudioDeviceItem, only Name is shown as text, and Id travels with the selected item.
    /// </summary>
    public override string ToString() => Name;
}

// ══════════════════════════════════════════════════════════════════════════════
//  Stream URL ViewModel
// ══════════════════════════════════════════════════════════════════════════════

public sealed class StreamUrlViewModel : BaseViewModel
{
    /// <summary>
    /// The only storage behind the properties. All getters read from it and all setters write to
    /// it.
    /// </summary>
    private readonly StreamUrlEntry _entry;
    /// <summary>
    /// Returns the same instance the setters modify, so the caller sees every edit made through
    /// this view-model.
    /// </summary>
    public StreamUrlEntry GetEntry() => _entry;

    public string Name       { get => _entry.Name;       set { _entry.Name = value;        OnPropertyChanged(nameof(Name)); } }
    public string Url        { get => _entry.Url;        set { _entry.Url = value;         OnPropertyChanged(nameof(Url)); } }

    /// <summary>Keeps the Date string as stored, and offers DateValue for the DatePicker.</summary>
    public string Date       { get => _entry.Date;       set { _entry.Date = value;        OnPropertyChanged(nameof(Date)); OnPropertyChanged(nameof(IsRecurring)); OnPropertyChanged(nameof(DateValue)); } }

    /// <summary>
    /// Parses Date only in the exact invariant format yyyy-MM-dd. An empty string, or text in any
    /// other shape, gives null, which the DatePicker shows as no date while Date keeps the stored
    /// text.
    /// </summary>
    public DateTime? DateValue
    {
        get => DateTime.TryParseExact(_entry.Date, "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        set
        {
            // A null value clears Date to an empty string, which makes IsRecurring true.
            _entry.Date = value.HasValue ? value.Value.ToString("yyyy-MM-dd") : "";
            // Date, DateValue and IsRecurring all read the same field, so all three are notified.
            OnPropertyChanged(nameof(DateValue));
            OnPropertyChanged(nameof(Date));
            OnPropertyChanged(nameof(IsRecurring));
        }
    }

    public string StartTime  { get => _entry.StartTime;  set { _entry.StartTime = value;   OnPropertyChanged(nameof(StartTime)); } }
    public string EndTime    { get => _entry.EndTime;    set { _entry.EndTime = value;     OnPropertyChanged(nameof(EndTime)); } }
    /// <summary>
    /// Each weekday setter also notifies DaysDisplay, because that text is built from all seven
    /// flags.
    /// </summary>
    public bool Monday       { get => _entry.Monday;     set { _entry.Monday = value;      OnPropertyChanged(nameof(Monday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Tuesday      { get => _entry.Tuesday;    set { _entry.Tuesday = value;     OnPropertyChanged(nameof(Tuesday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Wednesday    { get => _entry.Wednesday;  set { _entry.Wednesday = value;   OnPropertyChanged(nameof(Wednesday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Thursday     { get => _entry.Thursday;   set { _entry.Thursday = value;    OnPropertyChanged(nameof(Thursday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Friday       { get => _entry.Friday;     set { _entry.Friday = value;      OnPropertyChanged(nameof(Friday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Saturday     { get => _entry.Saturday;   set { _entry.Saturday = value;    OnPropertyChanged(nameof(Saturday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool Sunday       { get => _entry.Sunday;     set { _entry.Sunday = value;      OnPropertyChanged(nameof(Sunday)); OnPropertyChanged(nameof(DaysDisplay)); } }
    public bool IsEnabled    { get => _entry.IsEnabled;  set { _entry.IsEnabled = value;  OnPropertyChanged(nameof(IsEnabled)); } }

    /// <summary>
    /// True whenever no date is stored, whether Date is null or empty. Both the Date and DateValue
    /// setters raise notification for it.
    /// </summary>
    public bool IsRecurring => string.IsNullOrEmpty(_entry.Date);

    /// <summary>
    /// Gives each checked day a two-letter code in Monday-to-Sunday order, drops the unchecked
    /// blanks and joins the rest with single spaces. For example, Monday and Friday checked gives
    /// "Lu Vi", and no day checked gives an empty string.
    /// </summary>
    public string DaysDisplay => string.Join(" ", new[]
    {
        _entry.Monday ? "Lu" : "", _entry.Tuesday ? "Ma" : "", _entry.Wednesday ? "Mi" : "",
        _entry.Thursday ? "Ju"  : "", _entry.Friday  ? "Vi" : "", _entry.Saturday  ? "Sa" : "",
        _entry.Sunday   ? "Do"  : ""
    }.Where(s => s.Length > 0));

    /// <summary>
    /// Stores the given entry as is. Later edits go into the caller's object.
    /// </summary>
    public StreamUrlViewModel(StreamUrlEntry e) => _entry = e;
}

// ══════════════════════════════════════════════════════════════════════════════
//  Encoder Server ViewModel
// ══════════════════════════════════════════════════════════════════════════════

public sealed class EncoderServerViewModel : BaseViewModel
{
    /// <summary>
    /// Same write-through storage as in StreamUrlViewModel. Every property reads from this server
    /// object and writes to it.
    /// </summary>
    private readonly EncoderServer _server;
    public EncoderServer GetServer() => _server;

    /// <summary>
    /// Name is embedded in DisplayName, so that property is notified too.
    /// </summary>
    public string Name           { get => _server.Name;           set { _server.Name = value;           OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(DisplayName)); } }
    /// <summary>
    /// Type feeds both DisplayName and ShowMount, so both are notified with it.
    /// </summary>
    public EncoderType Type      { get => _server.Type;           set { _server.Type = value;           OnPropertyChanged(nameof(Type)); OnPropertyChanged(nameof(DisplayName)); OnPropertyChanged(nameof(ShowMount)); } }
    public string Host           { get => _server.Host;           set { _server.Host = value;           OnPropertyChanged(nameof(Host)); } }
    public int Port              { get => _server.Port;           set { _server.Port = value;           OnPropertyChanged(nameof(Port)); } }
    public string Password       { get => _server.Password;       set { _server.Password = value;       OnPropertyChanged(nameof(Password)); } }
    public string MountPoint     { get => _server.MountPoint;     set { _server.MountPoint = value;     OnPropertyChanged(nameof(MountPoint)); } }
    public int Bitrate           { get => _server.Bitrate;        set { _server.Bitrate = value;        OnPropertyChanged(nameof(Bitrate)); } }
    public string AudioFormat    { get => _server.AudioFormat;    set { _server.AudioFormat = value;    OnPropertyChanged(nameof(AudioFormat)); } }
    public bool IsEnabled        { get => _server.IsEnabled;      set { _server.IsEnabled = value;      OnPropertyChanged(nameof(IsEnabled)); } }
    public bool AutoConnect      { get => _server.AutoConnect;    set { _server.AutoConnect = value;    OnPropertyChanged(nameof(AutoConnect)); } }
    public string Genre          { get => _server.Genre;          set { _server.Genre = value;          OnPropertyChanged(nameof(Genre)); } }
    public string WebUrl         { get => _server.WebUrl;         set { _server.WebUrl = value;         OnPropertyChanged(nameof(WebUrl)); } }
    public string Description    { get => _server.Description;    set { _server.Description = value;    OnPropertyChanged(nameof(Description)); } }

    /// <summary>
    /// The PC audio source sent to the stream encoder (loopback/line-in).
    /// </summary>
    public AudioSourceType AudioSource
    {
        get => _server.AudioSource;
        // IsLineInput is derived from AudioSource, so it is notified whenever the source changes.
        set { _server.AudioSource = value; OnPropertyChanged(nameof(AudioSource)); OnPropertyChanged(nameof(IsLineInput)); }
    }

    /// <summary>Device ID of the audio source.</summary>
    public string? AudioDeviceId
    {
        get => _server.AudioDeviceId;
        set { _server.AudioDeviceId = value; OnPropertyChanged(nameof(AudioDeviceId)); }
    }

    /// <summary>Sends ICY StreamTitle metadata to the stream server.</summary>
    public bool SendIcyMetadata
    {
        get => _server.SendIcyMetadata;
        set { _server.SendIcyMetadata = value; OnPropertyChanged(nameof(SendIcyMetadata)); }
    }

    public int SampleRate
    {
        get => _server.SampleRate;
        set { _server.SampleRate = value; OnPropertyChanged(nameof(SampleRate)); }
    }

    /// <summary>
    /// True only when AudioSource is LineInput. The AudioSource setter keeps bindings to it
    /// current.
    /// </summary>
    public bool IsLineInput => _server.AudioSource == AudioSourceType.LineInput;
    /// <summary>
    /// Joins the name and type with two spaces and brackets. For example, Name "Main" with Type
    /// Icecast gives "Main  [Icecast]".
    /// </summary>
    public string DisplayName => $"{_server.Name}  [{_server.Type}]";
    /// <summary>
    /// True only for Icecast and Shoutcast1; every other EncoderType gives false.
    /// </summary>
    public bool ShowMount => _server.Type is EncoderType.Icecast or EncoderType.Shoutcast1;

    /// <summary>
    /// Keeps the passed server object itself, so GetServer hands back that same instance.
    /// </summary>
    public EncoderServerViewModel(EncoderServer s) => _server = s;
}

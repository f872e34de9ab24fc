/*
 * Wraps one ScheduleBlock as a read-only grid row. It exposes the block's fields directly and
 * derives the display text, a type label, a type colour and a row background from them. Nothing is
 * cached, so every derived value is recomputed from the block on each read. GetBlock hands back
 * the wrapped instance itself.
 */
using System.Windows.Media;
using DordaNia.Core.Models;
using DordaNia.UI.Services;

namespace DordaNia.UI.ViewModels.ScheduleManager;

public class ScheduleBlockItemViewModel : BaseViewModel
{
    private readonly ScheduleBlock _block;

    public int        Id              => _block.Id;
    public string     Name            => _block.Name;
    public string     TimeRange       => TimeFormat.Short(_block.StartTime) + " – " + TimeFormat.Short(_block.EndTime);
    public string     DurationStr
    {
        get
        {
            // A block whose end is earlier than its start is treated as crossing midnight. For
            // example, 23:00 to 01:30 gives -21h30m, plus 24h is 2h30m, shown as "2h 30m". A 45
            // minute block shows "45m", and equal times show "0m".
            var d = _block.EndTime - _block.StartTime;
            if (d < TimeSpan.Zero) d = d.Add(TimeSpan.FromHours(24));
            return d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes:D2}m" : $"{(int)d.TotalMinutes}m";
        }
    }
    public BlockType  Type            => _block.Type;
    public string     TypeLabel       => Type switch
    {
        BlockType.Music => "MÚSICA",
        BlockType.News  => "NOTICIAS",
        BlockType.Show  => "PROGRAMA",
        BlockType.Ads   => "PUBLICIDAD",
        BlockType.Mixed => "MIXTO",
        _               => "---"
    };
    public SolidColorBrush TypeColor => Type switch
    {
        BlockType.Music => new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
        BlockType.News  => new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
        BlockType.Show  => new SolidColorBrush(Color.FromRgb(0x8E, 0x24, 0xAA)),
        BlockType.Ads   => new SolidColorBrush(Color.FromRgb(0xFF, 0x8F, 0x00)),
        BlockType.Mixed => new SolidColorBrush(Color.FromRgb(0x00, 0x89, 0x7B)),
        _               => Brushes.Gray
    };
    /// <summary>
    /// Active rows get a fully transparent brush, and inactive rows get a faint overlay with alpha
    /// 30 of 255.
    /// </summary>
    public SolidColorBrush RowBackground => _block.IsActive
        ? new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))
        : new SolidColorBrush(Color.FromArgb(30, 51, 51, 51));

    public int    AdsPerRotation    => _block.AdsPerRotation;
    public int    TracksPerRotation => _block.TracksPerRotation;
    public bool   IsActive          => _block.IsActive;
    public int    Priority          => _block.Priority;
    public string RotationStr       => $"{_block.TracksPerRotation} temas / {_block.AdsPerRotation} anuncios";

    public ScheduleBlock GetBlock() => _block;

    public ScheduleBlockItemViewModel(ScheduleBlock block)
    {
        _block = block;
    }
}

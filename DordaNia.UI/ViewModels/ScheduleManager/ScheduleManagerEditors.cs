/*
 * Turns schedule-manager domain objects (rotations and their elements, schedule blocks, forced
 * days, tracks and ads) into bindable view models that expose display strings, badge text and hex
 * colors. Most wrappers hold the model and compute their strings from it on each read. The
 * rotation-element and schedule-slot items also keep a reference to the picker collections they
 * are given, and resolve category or rotation names by id at read time. Only a few members have
 * setters that go through SetProperty; the computed display properties have none. Search results
 * are built only through the two static factories.
 */
using System.Globalization;
using System.IO;
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.ScheduleManager;

// ═══════════════════════════════════════════════════════════════
//  ROTATION item VMs
// ═══════════════════════════════════════════════════════════════

public class RotationItemViewModel : BaseViewModel {
    /// <summary>
    /// Model and _rotation point to the same Rotation, so the properties below read its current
    /// state, but nothing here raises change notifications for them.
    /// </summary>
    public Rotation Model { get; }
    public int    Id    => _rotation.Id;
    public string Name  => _rotation.Name;
    /// <summary>
    /// Expects a non-null Description; an empty one shows the Spanish placeholder instead.
    /// </summary>
    public string Desc  => _rotation.Description.Length>0 ? _rotation.Description : "Sin descripción";
    public int    Count => _rotation.Elements.Count;
    /// <summary>
    /// Pluralises with "s" for any count but one: 1 gives "1 elemento", while 0 and 3 give "0
    /// elementos" and "3 elementos".
    /// </summary>
    public string CountStr => $"{Count} elemento{(Count!=1?"s":"")}";
    private readonly Rotation _rotation;
    public RotationItemViewModel(Rotation r) { _rotation=r; Model=_rotation; }
}

public class RotationElementItemVm : BaseViewModel {
    /// <summary>
    /// Kept by reference, so DisplayLabel sees the picker list's contents at read time.
    /// </summary>
    private readonly IEnumerable<CategoryPickerViewModel> _cats;
    private string _label;
    public RotationElementType ElementType { get; }
    public int? CategoryId { get; }
    public string FilePath { get; }
    /// <summary>
    /// Only Label is notified on set; DisplayLabel depends on it but is not re-raised here.
    /// </summary>
    public string Label { get=>_label; set=>SetProperty(ref _label,value); }
    public string TypeBadge  => ElementType==RotationElementType.Category ? "CAT" : "FILE";
    public string TypeColor  => ElementType==RotationElementType.Category ? "#1565C0" : "#6A1B9A";
    public string DisplayLabel {
        get {
            // File elements show only the file-name part of the path, e.g. "C:\audio\intro.mp3"
            // gives "intro.mp3".
            if (ElementType!=RotationElementType.Category) return Path.GetFileName(FilePath);
            // For categories, a non-empty Label wins, then the picker entry with the same Id, then
            // an empty string.
            if (!string.IsNullOrEmpty(Label)) return Label;
            return _cats.FirstOrDefault(c=>c.Id==CategoryId)?.Name ?? "";
        }
    }
    public RotationElementItemVm(RotationElement el, IEnumerable<CategoryPickerViewModel> cats) {
        _cats=cats; ElementType=el.ElementType;
        CategoryId=el.CategoryId; FilePath=el.FilePath;
        _label=el.Label;
    }
}

// ═══════════════════════════════════════════════════════════════
//  SCHEDULE SLOT item VM
// ═══════════════════════════════════════════════════════════════

public class ScheduleSlotItemVm : BaseViewModel {
    public ScheduleBlock Block { get; }
    public int    Id         => _block.Id;
    public string Name       => _block.Name;
    public string TimeRange  => Services.TimeFormat.Short(_block.StartTime) + " – " + Services.TimeFormat.Short(_block.EndTime);
    /// <summary>
    /// Set once in the constructor, so unlike TimeRange it does not follow later changes to the
    /// block's times.
    /// </summary>
    public string Duration   { get; }
    /// <summary>
    /// Falls back to the localized "no rotation" text when no picker item's Id equals the block's
    /// RotationId.
    /// </summary>
    public string RotName    => _rotations.FirstOrDefault(r=>r.Id==_block.RotationId)?.Name ?? Services.LocalizationService.Get("str_sched_no_rotation_name");
    public bool   IsActive   => _block.IsActive;
    public string ActiveDot  => _block.IsActive ? "#4CAF50" : "#555555";

    private static string FormatDuration(TimeOnly s, TimeOnly e) {
        // TimeOnly subtraction runs forward across midnight, so 23:00 to 01:00 gives 120 minutes,
        // and the int cast drops partial minutes.
        int mins=(int)(e-s).TotalMinutes;
        // For example, 45 gives "45m", 90 gives "1h 30m" and 125 gives "2h 05m".
        return mins<60 ? $"{mins}m" : $"{mins/60}h {mins%60:D2}m";
    }

    private readonly ScheduleBlock _block;
    private readonly IEnumerable<RotationPickerItem> _rotations;
    public ScheduleSlotItemVm(ScheduleBlock b, IEnumerable<RotationPickerItem> rotations) {
        _block=b; _rotations=rotations; Block=_block;
        Duration=FormatDuration(_block.StartTime, _block.EndTime);
    }
}

// ═══════════════════════════════════════════════════════════════
//  FORCED DAY item VM
// ═══════════════════════════════════════════════════════════════

public class ForcedDayItemVm : BaseViewModel {
    public ForcedDay Model { get; }
    public string Name    => _forcedDay.Name;
    /// <summary>
    /// The "/" in the custom format is replaced by the current culture's date separator.
    /// </summary>
    public string DateStr => _forcedDay.Date.ToString("dd/MM/yyyy");
    /// <summary>
    /// Always uses the Spanish culture for the day name, e.g. "lunes", whatever the current UI
    /// culture is.
    /// </summary>
    public string DayOfWeek => _forcedDay.Date.ToString("dddd", new CultureInfo("es-ES"));
    private readonly ForcedDay _forcedDay;
    public ForcedDayItemVm(ForcedDay fd) { _forcedDay=fd; Model=_forcedDay; }
}

// ═══════════════════════════════════════════════════════════════
//  ROTATION PICKER ITEM  
// ═══════════════════════════════════════════════════════════════

/// <summary>Generic picker item for a ComboBox of rotations.</summary>
public class RotationPickerItem {
    public int? Id   { get; }
    public string Name { get; }
    public RotationPickerItem(int? id, string name) { Id=id; Name=name; }
}

// ═══════════════════════════════════════════════════════════════
//  COPY DAY CHECK ITEM (for "Copy to days" picker)
// ═══════════════════════════════════════════════════════════════
public class CopyDayCheckItem : BaseViewModel {
    public DayOfWeek Day      { get; }
    public string    DayName  { get; }
    /// <summary>
    /// Starts checked, so a freshly built "copy to days" list has every day selected until the user
    /// unchecks some.
    /// </summary>
    private bool _isChecked = true;
    public bool IsChecked { get=>_isChecked; set=>SetProperty(ref _isChecked,value); }
    public CopyDayCheckItem(DayOfWeek d, string name) { Day=d; DayName=name; }
}

// ═══════════════════════════════════════════════════════════════
//  DAY ITEM VM
// ═══════════════════════════════════════════════════════════════

public class DayItemViewModel : BaseViewModel {
    public string DayName {
        get {
            // The default arm is reached only for values outside the seven defined days, and it
            // then shows the raw enum text.
            return Day switch {
                DayOfWeek.Monday    => "Lunes",
                DayOfWeek.Tuesday   => "Martes",
                DayOfWeek.Wednesday => "Miércoles",
                DayOfWeek.Thursday  => "Jueves",
                DayOfWeek.Friday    => "Viernes",
                DayOfWeek.Saturday  => "Sábado",
                DayOfWeek.Sunday    => "Domingo",
                _                   => Day.ToString()
            };
        }
    }
    public string DayShort {
        get {
            return Day switch {
                DayOfWeek.Monday    => "LUN",
                DayOfWeek.Tuesday   => "MAR",
                DayOfWeek.Wednesday => "MIÉ",
                DayOfWeek.Thursday  => "JUE",
                DayOfWeek.Friday    => "VIE",
                DayOfWeek.Saturday  => "SÁB",
                DayOfWeek.Sunday    => "DOM",
                _                   => Day.ToString()[..3].ToUpper()
            };
        }
    }
    public DayOfWeek Day { get; }

    private int _blockCount;
    public int BlockCount { get=>_blockCount; set=>SetProperty(ref _blockCount,value); }

    /// <summary>
    /// The count is written straight to the field, so construction raises no notification; later
    /// assignments to BlockCount do.
    /// </summary>
    public DayItemViewModel(DayOfWeek day, int count) { Day=day; _blockCount=count; }
}

// ═══════════════════════════════════════════════════════════════
//  CATEGORY PICKER ITEM
// ═══════════════════════════════════════════════════════════════

public class CategoryPickerViewModel : BaseViewModel {
    public int?  Id       { get; }
    public string Name    { get; }
    public string ColorHex{ get; }
    public CategoryPickerViewModel(int? id, string name, string colorHex)
        { Id=id; Name=name; ColorHex=colorHex; }
}

/// <summary>
/// Pairs a display name with a CategoryType for a type picker; it has no change notification.
/// </summary>
public class ElemTypeItem {
    public string Name { get; }
    public CategoryType Type { get; }
    public ElemTypeItem(string name, CategoryType type) { Name=name; Type=type; }
}

// ═══════════════════════════════════════════════════════════════
//  ELEMENT SEARCH RESULT VM
// ═══════════════════════════════════════════════════════════════
public class ElemSearchResultVm {
    /// <summary>
    /// Defaults of empty strings and a grey badge let results that skip some initializers still
    /// bind.
    /// </summary>
    public string FilePath   { get; init; } = "";
    public string Label      { get; init; } = "";
    public string SubLabel   { get; init; } = "";
    public string TypeBadge  { get; init; } = "";
    public string BadgeColor { get; init; } = "#555";
    public string Duration   { get; init; } = "";

    public static ElemSearchResultVm FromTrack(Track t) => new() {
        FilePath   = t.FilePath,
        Label      = t.Title,
        SubLabel   = t.Artist,
        TypeBadge  = t.Category?.Type switch { CategoryType.Music=>"MÚS",CategoryType.Jingle=>"JIN",CategoryType.Sweeper=>"SWP",CategoryType.Voice=>"VOZ",CategoryType.News=>"NOT",_=>"AUD" },
        BadgeColor = t.Category?.Type switch { CategoryType.Music=>"#1565C0",CategoryType.Jingle=>"#6A1B9A",CategoryType.Sweeper=>"#00695C",CategoryType.Voice=>"#E65100",CategoryType.News=>"#B71C1C",_=>"#555555" },
        Duration   = FormatDur(t.Duration)
    };
    /// <summary>
    /// Ads always get the "COM" badge in brown, and the client is shown as the sub-label.
    /// </summary>
    public static ElemSearchResultVm FromAd(Advertisement ad) => new() {
        FilePath  = ad.FilePath, Label = ad.Name, SubLabel = ad.Client,
        TypeBadge = "COM", BadgeColor = "#795548", Duration = FormatDur(ad.Duration)
    };
    /// <summary>
    /// Shows hours only from one hour up, e.g. 1h 2m 5s gives "1:02:05", 3m 7s gives "03:07", and
    /// 25h gives "25:00:00" because TotalHours is used.
    /// </summary>
    private static string FormatDur(TimeSpan d) =>
        d.TotalHours >= 1 ? $"{(int)d.TotalHours}:{d.Minutes:D2}:{d.Seconds:D2}" : $"{d.Minutes:D2}:{d.Seconds:D2}";
}

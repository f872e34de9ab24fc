using System.Globalization;

namespace DordaNia.UI.Services;

/// <summary>Formato de hora de toda la interfaz: 24 h por defecto o 12 h (AppConfig.Use12HourClock).</summary>
public static class TimeFormat
{
    public static bool Use12H { get; set; }

    public static string Short(TimeOnly time) =>
        time.ToString(Use12H ? "h:mm tt" : "HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Un texto "HH:mm" que no se puede leer se devuelve tal cual.</summary>
    public static string Short(string hhmm) =>
        TimeOnly.TryParseExact(hhmm, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? Short(t) : hhmm;

    public static string Long(DateTime time) =>
        time.ToString(Use12H ? "h:mm:ss tt" : "HH:mm:ss", CultureInfo.InvariantCulture);
}

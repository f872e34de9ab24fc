/*
 * Maps fixed text keys to Spanish interface strings. Several entries are composite format
 * templates with a {0} placeholder that callers fill in, for example with a version number or a
 * download percentage.
 */
namespace DordaNia.UI.Services;

/// <summary>Textos de la interfaz por clave.</summary>
public static class LocalizationService
{
    /// <summary>
    /// The dictionary uses the default case-sensitive comparison, so a key that differs only in
    /// case is not found and Get returns it unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["str_sched_no_rotation_name"] = "(sin rotación)",
        ["str_upd_installed"]          = "Versión {0} · instalada",
        ["str_upd_uptodate"]           = "Estás al día (versión {0}).",
        ["str_upd_title"]              = "Nueva versión {0} disponible",
        ["str_upd_check_failed"]       = "No se pudo comprobar si hay actualizaciones.",
        ["str_upd_onair_title"]        = "Hay emisión en curso",
        ["str_upd_onair_sub"]          = "Instalar la actualización cerrará el programa y cortará la emisión.",
        ["str_upd_onair_confirm"]      = "Actualizar ahora",
        ["str_upd_downloading"]        = "Descargando… {0} %",
        ["str_upd_installing"]         = "Iniciando el instalador…",
        ["str_upd_cancelled"]          = "La instalación se canceló.",
        ["str_upd_error"]              = "Error al actualizar: {0}",
    };

    /// <summary>Una clave desconocida se devuelve tal cual.</summary>
    public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
}

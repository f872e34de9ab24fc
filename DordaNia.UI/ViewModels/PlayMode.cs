/*
 * Three play modes; default(PlayMode) is AutoDj, the first member.
 */
namespace DordaNia.UI.ViewModels;

public enum PlayMode
{
    AutoDj,
    Auto,
    Manual
}

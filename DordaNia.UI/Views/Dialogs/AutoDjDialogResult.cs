/*
 * Three dialog outcomes; default(AutoDjDialogResult) is WithCommercials, not Cancelled.
 */
namespace DordaNia.UI.Views.Dialogs;

public enum AutoDjDialogResult { WithCommercials, WithoutCommercials, Cancelled }

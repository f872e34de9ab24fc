/*
 * Four import states; Pending is first, so it is the default value.
 */
namespace DordaNia.UI.ViewModels.Import;

public enum ImportStatus { Pending, Analyzing, Done, Error }

/*
 * Severity levels that AddLog accepts for log entries.
 */
namespace DordaNia.UI.ViewModels;

public enum LogLevel { Info, Warning, Error }

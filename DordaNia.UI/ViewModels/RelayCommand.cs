/*
 * Wraps delegates as WPF ICommand objects, with or without a parameter; without a canExecute
 * delegate, a command is always enabled. CanExecuteChanged subscriptions are passed to
 * CommandManager.RequerySuggested, so WPF asks CanExecute again after its own input events or when
 * a requery is forced.
 */
using System.Windows.Input;

namespace DordaNia.UI.ViewModels;

/// <summary>Non-generic relay command.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // CommandManager keeps these handlers only weakly, so the subscriber must hold its own
        // reference to the handler.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Asks every command bound through CommandManager to requery, not only this one.
    /// </summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>Generic relay command with parameter.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// A null parameter, or one that is not a T, becomes default(T): for RelayCommand&lt;int&gt;, a
    /// string parameter is passed as 0.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T t ? t : default) ?? true;
    public void Execute(object? parameter) => _execute(parameter is T t ? t : default);
}

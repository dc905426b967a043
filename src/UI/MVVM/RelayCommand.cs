/*
 * Both classes wrap an action and an optional predicate as WPF commands; the typed one converts
 * the object parameter before calling either delegate.
 */
using System.Windows.Input;

namespace Welvedex.UI.MVVM;

/// <summary>
/// Commande synchrone. CanExecuteChanged follows CommandManager.RequerySuggested, so
/// CommandManager.InvalidateRequerySuggested() refreshes every command.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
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
    /// Without a predicate the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>
/// Commande synchrone typée ; a parameter of another type is passed as default(T).
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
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
    /// A null parameter or one of another type becomes default(T): a RelayCommand&lt;int&gt; bound
    /// to the string "5" receives 0, not 5.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default!) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default!);
}

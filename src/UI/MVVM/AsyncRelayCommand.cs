namespace Welvedex.UI.MVVM;

/// <summary>
/// Commande asynchrone ; Execute starts the task without blocking the UI thread.
/// </summary>
public class AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    : RelayCommand(async parameter => await execute(parameter), canExecute);

/// <summary>
/// Commande asynchrone typée ; a parameter of another type is passed as default(T).
/// </summary>
public class AsyncRelayCommand<T>(Func<T, Task> execute, Func<T, bool>? canExecute = null)
    : RelayCommand<T>(async parameter => await execute(parameter), canExecute);

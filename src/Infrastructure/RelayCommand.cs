/*
 * Wraps delegates as ICommand objects that XAML bindings can call: a plain command, a typed one
 * that converts its parameter to T, and an async one that refuses to run again while its task is
 * still going. In each, CanExecute asks the optional predicate and treats a missing one as true.
 * Only the async command raises CanExecuteChanged by itself, around its task; otherwise the owner
 * must call RaiseCanExecuteChanged when the predicate's inputs change.
 */
using System.Globalization;
using System.Windows.Input;

namespace GalteTia.Desktop.App.Infrastructure;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    /// <summary>
    /// Bound controls re-query CanExecute only when this event fires, so a control keeps its old
    /// enabled state until the owner calls this.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A parameter of another type, such as the string "3" from XAML for an int command, is converted
/// to T; one that cannot be converted becomes default(T).
/// </summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The predicate gets the parameter through the same Convert as Execute, so both see the same
    /// T.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Convert(parameter));

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Example: with T as int? and the parameter "3", the is-check fails, the target becomes int,
    /// the string is IConvertible, and ChangeType gives a boxed 3 that casts to int?. A null
    /// parameter is not IConvertible, so it gives default.
    /// </summary>
    private static T? Convert(object? parameter)
    {
        if (parameter is T value)
        {
            return value;
        }

        try
        {
            // Nullable types are unwrapped because Convert.ChangeType cannot target Nullable<T>
            // itself.
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            // Any parameter that is not IConvertible, null included, gives default with no
            // conversion attempt.
            return parameter is IConvertible
                ? (T)System.Convert.ChangeType(parameter, target, CultureInfo.InvariantCulture)
                : default;
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            // For example, "abc" for int gives 0, and for int? gives null.
            return default;
        }
    }
}

/// <summary>
/// Reports CanExecute false while its task runs, so a second click cannot start it twice.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// Set for the whole run of the task; both CanExecute and ExecuteAsync read it.
    /// </summary>
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// While a run is in progress this is false whatever the predicate says.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// Bindings enter here; code that must wait for completion can await ExecuteAsync instead.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        // A call during a run returns at once rather than queuing, which also covers callers that
        // never check CanExecute.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;
        // Raised after the flag is set, so bound controls disable before the task starts.
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            // Done in finally, so a task that throws still re-enables the command; the exception
            // then goes on to whoever awaits.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

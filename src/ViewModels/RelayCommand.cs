using System.Windows.Input;

namespace Ember.ViewModels;

/// <summary>
/// CanExecute is requeried through CommandManager.RequerySuggested.
/// </summary>
public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    /// <summary>
    /// Subscribers go to CommandManager.RequerySuggested, which WPF raises on its own after input
    /// and focus changes. That is why this class has no method to raise the event.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();
}

public sealed class RelayCommand<T>(Action<T?> execute, Func<T?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// A null parameter reaches canExecute as default(T), so RelayCommand&lt;int&gt; sees 0.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => execute(Convert(parameter));

    // XAML hands command parameters over as strings, so "3" becomes an int for RelayCommand<int>.
    private static T? Convert(object? parameter) => parameter switch
    {
        null => default,
        T value => value,
        _ => (T?)System.Convert.ChangeType(parameter, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture)
    };
}

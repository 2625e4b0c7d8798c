using System.Windows.Input;

namespace Bribenia.ViewModels;

/// <summary>
/// Un comando de la vista que ejecuta una acción del view-model. Los controles que lo escuchan
/// vuelven a preguntar CanExecute cuando WPF lo sugiere o cuando el view-model lo avisa.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;
    private EventHandler? _avisos;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; _avisos += value; }
        remove { CommandManager.RequerySuggested -= value; _avisos -= value; }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) { if (CanExecute(parameter)) _execute(); }
    public void RaiseCanExecuteChanged() => _avisos?.Invoke(this, EventArgs.Empty);
}

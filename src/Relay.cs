using System;
using System.Windows.Input;

namespace DalveTro;

public class Relay : ICommand
{
    private readonly Action _a;

    public Relay(Action a)
    {
        _a = a;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Always executable; the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _a();
}

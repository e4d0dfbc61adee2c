/*
 * Wraps one action as a command that can always run and ignores the command parameter.
 */
using System;
using System.Windows.Input;

namespace DalveTro;

public class Relay : ICommand
{
    private readonly Action _execute;

    public Relay(Action execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}

/*
 * Gives view models helpers that run code on the Avalonia UI thread, calling it inline when
 * already there and otherwise posting or invoking it through Dispatcher.UIThread.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Threading.Tasks;

namespace DalveTro;

public class ViewModelBase : ObservableObject
{
    // Core check
    protected bool IsUiThread => Dispatcher.UIThread.CheckAccess();

    // --- Fire-and-forget ---
    protected void OnUi(Action action)
    {
        // On the UI thread the action finishes before OnUi returns, while from other threads it
        // runs later.
        if (IsUiThread) action();
        else Dispatcher.UIThread.Post(action);
    }

    protected void OnUi(Action action, DispatcherPriority priority)
    {
        if (IsUiThread) action();
        else Dispatcher.UIThread.Post(action, priority);
    }

    // -------- Task-returning helpers --------

    // func -> T
    protected Task<T> OnUiAsync<T>(Func<T> func)
    {
        // Here func runs synchronously, so an exception it throws reaches the caller directly
        // instead of a faulted task.
        if (IsUiThread) return Task.FromResult(func());

        return Dispatcher.UIThread.InvokeAsync(func).GetTask();
    }

    // func -> Task<T>
    protected Task<T> OnUiAsync<T>(Func<Task<T>> func)
    {
        if (func is null) throw new ArgumentNullException(nameof(func));
        if (IsUiThread) return func(); // current thread => just invoke the Task<T>

        return Dispatcher.UIThread.InvokeAsync(func);
    }

    // func -> Task
    protected Task OnUiAsync(Func<Task> func)
    {
        if (func is null) throw new ArgumentNullException(nameof(func));
        if (IsUiThread) return func(); // current thread => no marshalling needed

        return Dispatcher.UIThread.InvokeAsync(func);
    }

    // Action -> Task
    protected Task OnUiAsync(Action action)
    {
        // An exception from action on the UI thread is thrown here, not stored in the returned
        // task.
        if (IsUiThread)
        {
            action();
            return Task.CompletedTask;
        }
        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }
}

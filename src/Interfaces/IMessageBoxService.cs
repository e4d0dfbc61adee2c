/*
 * Awaitable dialogs: alerts, errors and successes return nothing, confirms return the user's
 * choice as a bool, and a modal returns its view model or null.
 */
using DalveTro.ViewModels;

namespace DalveTro.Interfaces;

public interface IMessageBoxService
{
    Task ShowAlert(string title, string message);
    Task<bool> ShowConfirm(string title, string message, string accept, string cancel);
    Task<bool> ShowConfirm(ConfirmViewModel confirmViewModel);
    Task<TViewModel?> ShowModal<TViewModel>(TViewModel vm) where TViewModel : class;
    Task ShowError(string title, string message);
    Task ShowSuccess(string title, string message);
}

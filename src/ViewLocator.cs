/*
 * Builds Avalonia controls for view models from a static, thread-safe table of factories keyed by
 * the view model's runtime type. Register adds or replaces entries, and Match decides whether
 * Build applies. Build runs the factory, or reuses a cached control while it is detached, then
 * sets its DataContext. RemoveFor and ClearAll drop cached controls but keep registrations.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System;
using System.Collections.Concurrent;

namespace DalveTro;

/// <summary>
/// Locator that maps ViewModels to Views.
/// Usage:
///   ViewLocator.Register<MyViewModel, MyView>();
///   ViewLocator.Register<MyViewModel>(() => new MyView(), cache: true);
/// </summary>
sealed class ViewLocator : IDataTemplate
{
    public bool SupportsRecycling => true;

    readonly struct ViewRegistration
    {
        public ViewRegistration(Func<Control> factory, bool cache)
        {
            Factory = factory ?? throw new ArgumentNullException(nameof(factory));
            Cache = cache;
        }

        public Func<Control> Factory { get; }
        public bool Cache { get; }
    }

    /// <summary>
    /// Lookups use the exact runtime type, so a registration for ConfirmViewModel does not cover a
    /// ConfirmPhotoViewModel instance.
    /// </summary>
    static readonly ConcurrentDictionary<Type, ViewRegistration> _registrations
        = new();

    static readonly ConcurrentDictionary<Type, Control> _cache
        = new();

    public static void Register<TViewModel, TView>(bool cache = false)
        where TViewModel : class
        where TView : Control, new()
        => Register<TViewModel>(() => new TView(), cache);

    public static void Register<TViewModel>(Func<Control> factory, bool cache = false)
        where TViewModel : class
    {
        // A later Register for the same type overwrites the earlier one, and a null factory throws
        // here through the ViewRegistration constructor.
        _registrations[typeof(TViewModel)] = new ViewRegistration(factory, cache);
    }

    public Control Build(object? data)
    {
        // Match rejects null, so this placeholder appears only when Build is called directly with
        // null.
        if (data is null)
            return new TextBlock { Text = "Null ViewModel" };

        var type = data.GetType();

        if (!_registrations.TryGetValue(type, out var reg))
            return new TextBlock { Text = $"No view mapped for {type.Name}" };

        Control control;

        if (!reg.Cache)
        {
            control = reg.Factory();
        }
        else
        {
            // A cached control is reused only if it has no parent. If it is still attached, a new
            // one is built and replaces the cache entry, and the attached one is no longer cached.
            if (_cache.TryGetValue(type, out var cached) && cached.Parent is null)
            {
                control = cached;
            }
            else
            {
                control = reg.Factory();
                _cache[type] = control; // cache latest instance
            }
        }

        if (!ReferenceEquals(control.DataContext, data))
            control.DataContext = data;

        return control;
    }

    public bool Match(object? data)
        => data is not null && _registrations.ContainsKey(data.GetType());

    /// <summary>
    /// Optional: remove a cached view for a VM type.
    /// </summary>
    public static void RemoveFor<TViewModel>() where TViewModel : class
        => _cache.TryRemove(typeof(TViewModel), out _);

    /// <summary>
    /// Optional: clear all cached views.
    /// </summary>
    public static void ClearAll() => _cache.Clear();

    /// <summary>
    /// Optional: returns true if a view for the given VM type is cached.
    /// </summary>
    public static bool TryGetCachedView<TViewModel>(out Control? view)
        where TViewModel : class
        => _cache.TryGetValue(typeof(TViewModel), out view);

}

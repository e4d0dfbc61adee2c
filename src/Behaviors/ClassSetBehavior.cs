using Avalonia;
using Avalonia.Xaml.Interactivity;

namespace DalveTro.Behaviors;

/// <summary>
/// Keeps exactly one class of a set on the control it is attached to (the one
/// <see cref="WantedClass"/> names, or none); the control's other classes are left alone.
/// </summary>
public abstract class ClassSetBehavior(IReadOnlyList<string> classes) : Behavior<StyledElement>
{
    protected abstract string? WantedClass { get; }

    protected override void OnAttached()
    {
        base.OnAttached();
        Apply(WantedClass);
    }

    protected override void OnDetaching()
    {
        Apply(null);
        base.OnDetaching();
    }

    protected void Refresh() => Apply(WantedClass);

    private void Apply(string? wanted)
    {
        if (AssociatedObject is not { } target) return;
        foreach (var name in classes)
        {
            if (name != wanted)
                target.Classes.Remove(name);
        }

        if (wanted is not null && !target.Classes.Contains(wanted))
            target.Classes.Add(wanted);
    }
}

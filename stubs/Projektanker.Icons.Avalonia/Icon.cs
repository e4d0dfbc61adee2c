// Stand-in for the Projektanker.Icons.Avalonia package (not served here): only the members this program calls.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>
/// The icon art is not here, so the control takes a FontSize by FontSize square and draws only its
/// Background, if one is set. Foreground, FontSize, Background and Padding come from TemplatedControl.
/// </summary>
public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    public static readonly StyledProperty<IconAnimation> AnimationProperty =
        AvaloniaProperty.Register<Icon, IconAnimation>(nameof(Animation));

    static Icon()
    {
        AffectsMeasure<Icon>(FontSizeProperty);
        AffectsRender<Icon>(BackgroundProperty);
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public IconAnimation Animation
    {
        get => GetValue(AnimationProperty);
        set => SetValue(AnimationProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var side = FontSize;
        return new Size(Math.Min(side, availableSize.Width), Math.Min(side, availableSize.Height));
    }

    public override void Render(DrawingContext context)
    {
        if (Background is { } background)
            context.FillRectangle(background, new Rect(Bounds.Size));
    }
}

public enum IconAnimation
{
    None,
    Spin,
    Pulse,
}

/*
 * Declares the styled properties through which a parent configures a labeled autocomplete input,
 * each read and written with GetValue and SetValue. SelectedItem and Text default to two-way
 * binding, so changes made in the control flow back to the parent's bound source. The constructor
 * loads the markup, Focus hands keyboard focus to the inner autocomplete box, and two pointer
 * handlers restyle the label border while the pointer is over the control.
 */
using System;
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;

namespace DalveTro;

public partial class LabeledAutoCompleteBox : UserControl
{
    /// <summary>
    /// No default is registered, so Label stays null until something sets it, even though its type
    /// is non-nullable string.
    /// </summary>
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, string>(nameof(Label));

    /// <summary>
    /// The label text defaults to 10, smaller than the input text, which defaults to 14.
    /// </summary>
    public static readonly StyledProperty<double> LabelFontSizeProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, double>(nameof(LabelFontSize), 10);

    public static readonly StyledProperty<double> TextFontSizeProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, double>(nameof(TextFontSize), 14);

    public static readonly StyledProperty<IEnumerable> ItemsSourceProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, IEnumerable>(nameof(ItemsSource));

    /// <summary>
    /// Registered as two-way by default, so a binding from the parent also receives selections made
    /// here without the parent asking for TwoWay.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, object?>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Texto corresponiente al elemento seleccionado en el AutoCompleteBox (viene del padre a través de Binding)
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, string?>(nameof(Text), defaultBindingMode: BindingMode.TwoWay);


    public static readonly StyledProperty<IDataTemplate?> ItemTemplateProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, IDataTemplate?>(nameof(ItemTemplate));

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, string?>(nameof(Watermark));

    /// <summary>
    /// Defaults: a prefix length of 1 character, Contains filtering and a drop-down height of 240.
    /// </summary>
    public static readonly StyledProperty<int> MinimumPrefixLengthProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, int>(nameof(MinimumPrefixLength), 1);

    public static readonly StyledProperty<AutoCompleteFilterMode> FilterModeProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, AutoCompleteFilterMode>(nameof(FilterMode), AutoCompleteFilterMode.Contains);

    public static readonly StyledProperty<double> MaxDropDownHeightProperty =
        AvaloniaProperty.Register<LabeledAutoCompleteBox, double>(nameof(MaxDropDownHeight), 240);

    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public double LabelFontSize { get => GetValue(LabelFontSizeProperty); set => SetValue(LabelFontSizeProperty, value); }
    public double TextFontSize { get => GetValue(TextFontSizeProperty); set => SetValue(TextFontSizeProperty, value); }
    public IEnumerable ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }

    // (Opcional pero útil)
    public IDataTemplate? ItemTemplate { get => GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
    public string? Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }
    public int MinimumPrefixLength { get => GetValue(MinimumPrefixLengthProperty); set => SetValue(MinimumPrefixLengthProperty, value); }
    public AutoCompleteFilterMode FilterMode { get => GetValue(FilterModeProperty); set => SetValue(FilterModeProperty, value); }
    public double MaxDropDownHeight { get => GetValue(MaxDropDownHeightProperty); set => SetValue(MaxDropDownHeightProperty, value); }

    /// <summary>
    /// ItemFilter, ValueMemberBinding and ItemSelector register no default, so each is null unless
    /// a caller assigns one.
    /// </summary>
    public static readonly StyledProperty<AutoCompleteFilterPredicate<object?>?> ItemFilterProperty =
    AvaloniaProperty.Register<LabeledAutoCompleteBox, AutoCompleteFilterPredicate<object?>?>(nameof(ItemFilter));

    public AutoCompleteFilterPredicate<object?>? ItemFilter
    { get => GetValue(ItemFilterProperty);
      set => SetValue(ItemFilterProperty, value); }

    public static readonly StyledProperty<IBinding?> ValueMemberBindingProperty =
    AvaloniaProperty.Register<LabeledAutoCompleteBox, IBinding?>(nameof(ValueMemberBinding));

    public IBinding? ValueMemberBinding
    {
        get => GetValue(ValueMemberBindingProperty);
        set => SetValue(ValueMemberBindingProperty, value);
    }

    public static readonly StyledProperty<AutoCompleteSelector<object?>?> ItemSelectorProperty =
    AvaloniaProperty.Register<LabeledAutoCompleteBox, AutoCompleteSelector<object?>?>(nameof(ItemSelector));

    public AutoCompleteSelector<object?>? ItemSelector
    {
        get => GetValue(ItemSelectorProperty);
        set => SetValue(ItemSelectorProperty, value);
    }

    /// <summary>
    /// InitializeComponent loads the markup and assigns the named elements, such as autoComplete
    /// and borderLabel, that Focus and the pointer handlers use.
    /// </summary>
    public LabeledAutoCompleteBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Parameterless overload that sends focus to the inner box instead of this UserControl. The
    /// null-conditional call makes it do nothing when autoComplete is null.
    /// </summary>
    public void Focus()
    {
        // Cambia este nombre si tu AutoCompleteBox en XAML se llama distinto.
        autoComplete?.Focus();
    }

    /// <summary>
    /// Sets background and border to the same parsed colour, so the label's fill and its edge match
    /// while the pointer is over the control. A new brush is created on every event.
    /// </summary>
    private void AutoComplete_PointerEntered(object s, PointerEventArgs e)
    {
        borderLabel.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ECECED"));
        borderLabel.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ECECED"));

    }

    /// <summary>
    /// Restores the background to a different colour but gives the border the same value it
    /// received on entry, so only the background visibly changes across a hover.
    /// </summary>
    private void AutoComplete_PointerExited(object s, PointerEventArgs e)
    {
        borderLabel.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#F4F4F5"));
        borderLabel.BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#ECECED"));
    }
}

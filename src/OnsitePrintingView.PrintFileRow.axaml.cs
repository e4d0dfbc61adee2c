/*
 * Builds in code the two cell controls of a print job grid: a row showing a package name beside an
 * editable quantity, and a delete button. Both bind to the row item that is their DataContext. The
 * quantity writes back to that item, and the delete button hands the item to a command on the
 * enclosing DataGrid's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;
using Projektanker.Icons.Avalonia;

namespace DalveTro
{
    public partial class OnsitePrintingView : UserControl
    {
        /// <summary>
        /// A package line of a print job: its package name and a quantity that accepts two-way updates.
        /// </summary>
        private static Control BuildPrintFileRow()
        {
            // The star column takes the remaining width, so a long name shrinks and is trimmed
            // with an ellipsis while the quantity keeps its auto width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(2)
            };

            var fileNameText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PackageName"),
                FontSize = 12,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(fileNameText, 0);
            grid.Children.Add(fileNameText);

            // With the spinner hidden, the value is changed by typing. The Integer style and N0
            // format keep it whole, and it is clamped to 0–999. A null PackageQuantity displays as
            // 0 through TargetNullValue.
            var numericUpDown = new NumericUpDown
            {
                ShowButtonSpinner = false,
                Width = 40,
                Height = 20,
                MinHeight = 20,
                [HorizontalAlignmentProperty] = Avalonia.Layout.HorizontalAlignment.Right,
                FormatString = "N0",
                FontSize = 12,
                [!!NumericUpDown.ValueProperty] = new Avalonia.Data.Binding($"PackageQuantity") { Mode = Avalonia.Data.BindingMode.TwoWay, TargetNullValue = "0" },
                Minimum = decimal.Parse("0", System.Globalization.CultureInfo.InvariantCulture),
                ParsingNumberStyle = System.Globalization.NumberStyles.Integer,
                Maximum = decimal.Parse("999", System.Globalization.CultureInfo.InvariantCulture),
                Increment = decimal.Parse("1", System.Globalization.CultureInfo.InvariantCulture)
            };
            Grid.SetColumn(numericUpDown, 1);

            Interaction.GetBehaviors(numericUpDown).Add(new NumericOnlyBehaviorNumericControl());
            Interaction.GetBehaviors(numericUpDown).Add(new SelectAllOnClickBehavior()); // Add behavior for auto-select
            grid.Children.Add(numericUpDown);

            return grid;
        }

        private static Control BuildDeleteButton()
        {
            // The command is looked up on the nearest DataGrid ancestor's DataContext, so this
            // button only gets a command when hosted inside a DataGrid whose DataContext exposes
            // RemovePrintJobCommand. The "." path passes the row item itself as the parameter.
            var deleteButton = new Button
            {
                Classes = { "Danger" },
                [!Button.CommandProperty] = new Avalonia.Data.Binding($"DataContext.RemovePrintJobCommand", Avalonia.Data.BindingMode.OneWay) { RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) } },
                [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(".", Avalonia.Data.BindingMode.OneWay),
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Transparent),
                Width = 35,
                Content = new Projektanker.Icons.Avalonia.Icon
                {
                    Value = "fa-solid fa-trash-can",
                    FontSize = 16,
                    Height = 16,
                    Width = 16
                }
            };

            return deleteButton;
        }
    }
}

/*
 * Builds the item visuals for the on-site printing view in code rather than markup. Each builder
 * creates a fresh control tree whose bindings resolve against whatever DataContext the host
 * assigns. PhotoCell and PackageThumbnailTile both show a bound thumbnail above a bound name, with
 * a tooltip holding a larger preview image. PackageLines nests the other builders: it wraps the
 * PackageLines collection in an ItemsControl whose panel comes from PackageLinesPanel and whose
 * rows come from PrintFileRow.
 */
namespace DalveTro {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using DalveTro.ViewModels;
    
    
    public partial class OnsitePrintingView : UserControl {
        
        private partial class CellBuilders {
            
            /// <summary>
            /// Returns a framed cell for one photo. The width comes from a resource and the content
            /// is stacked with z-order so a loading caption shows until the thumbnail has an image.
            /// </summary>
            public static object PhotoCell(IServiceProvider serviceProvider) {
                Grid root = new Grid();
                NameScope nameScope = new NameScope();
                NameScope.SetNameScope(root, nameScope);
                // Binding to the resource observable rather than reading the value once means the
                // width follows any change to PhotoBorderWidth and resolves once the grid joins a
                // tree that defines it.
                root.Bind(Layoutable.WidthProperty, root.GetResourceObservable("PhotoBorderWidth"));
                root.Margin = new Thickness(1, 1, 1, 1);
                
                Border photoBorder = new Border();
                photoBorder.Name = "PhotoBorder";
                // Setting Name alone does not make the border findable by name in this code-built
                // tree; registering it in the grid's scope is what lets a lookup of "PhotoBorder"
                // find it.
                nameScope.Register("PhotoBorder", photoBorder);
                photoBorder.BorderBrush = new ImmutableSolidColorBrush(4286611584);
                photoBorder.BorderThickness = new Thickness(0.5, 0.5, 0.5, 0.5);
                root.Children.Add(photoBorder);
                
                Grid content = new Grid();
                content.RowDefinitions = new RowDefinitions();
                content.RowDefinitions.Capacity = 2;
                content.RowDefinitions.Add(new RowDefinition(new GridLength(1D, GridUnitType.Star)));
                // Row 0 is star-sized and row 1 is auto-sized, so the name label takes only its
                // measured height and the images fill everything left above it.
                content.RowDefinitions.Add(new RowDefinition(new GridLength(0D, GridUnitType.Auto)));
                content.MinHeight = 50;
                content.MinWidth = 50;
                content.Margin = new Thickness(2, 2, 2, 2);
                photoBorder.Child = content;
                
                Grid tip = new Grid();
                tip.HorizontalAlignment = HorizontalAlignment.Stretch;
                tip.VerticalAlignment = VerticalAlignment.Stretch;
                Image tipImage = new Image();
                tipImage.Margin = new Thickness(2, 2, 2, 2);
                tipImage.Bind(Image.SourceProperty, new Binding("PreviewPhotoSource"));
                tipImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                tipImage.VerticalAlignment = VerticalAlignment.Stretch;
                tipImage.Stretch = Stretch.Uniform;
                tip.Children.Add(tipImage);
                // The tooltip is attached to the inner grid, so hovering the 2-pixel margin or the
                // border itself shows no preview.
                ToolTip.SetTip(content, tip);
                
                TextBlock loading = new TextBlock();
                loading.Text = "Loading...";
                // This text and the thumbnail share row 0. With ZIndex 1 against the thumbnail's
                // 2, the image draws over the text once ThumbnailPhotoSource yields a source, and
                // the text stays visible while the source is null.
                loading.Foreground = new ImmutableSolidColorBrush(4278222848);
                loading.FontWeight = FontWeight.Bold;
                loading.HorizontalAlignment = HorizontalAlignment.Center;
                loading.VerticalAlignment = VerticalAlignment.Center;
                loading.ZIndex = 1;
                content.Children.Add(loading);
                
                Image thumbnail = new Image();
                thumbnail.Bind(Image.SourceProperty, new Binding("ThumbnailPhotoSource"));
                thumbnail.Stretch = Stretch.Uniform;
                thumbnail.ZIndex = 2;
                content.Children.Add(thumbnail);
                
                TextBlock label = new TextBlock();
                Grid.SetRow(label, 1);
                label.Bind(TextBlock.TextProperty, new Binding("PhotoName"));
                label.Margin = new Thickness(0, 2, 0, 0);
                label.Foreground = new ImmutableSolidColorBrush(4278190080);
                label.FontSize = 14;
                // WrapWithOverflow breaks long names at word boundaries, but a single word wider
                // than the cell overflows instead of being split.
                label.TextWrapping = TextWrapping.WrapWithOverflow;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Bottom;
                label.TextAlignment = TextAlignment.Center;
                content.Children.Add(label);
                
                return root;
            }
            
            /// <summary>
            /// Builds a smaller tile for a package entry, labelled by FileName instead of
            /// PhotoName, with no loading caption and no named parts.
            /// </summary>
            public static object PackageThumbnailTile(IServiceProvider serviceProvider) {
                Border root = new Border();
                root.MinWidth = 120;
                root.MinHeight = 60;
                root.MaxHeight = 90;
                root.CornerRadius = new CornerRadius(2, 2, 2, 2);
                // Clipping keeps the bound image and label inside the 90-pixel maximum height and
                // the rounded corners.
                root.ClipToBounds = true;
                
                Grid tip = new Grid();
                tip.HorizontalAlignment = HorizontalAlignment.Stretch;
                tip.VerticalAlignment = VerticalAlignment.Stretch;
                Image tipImage = new Image();
                tipImage.Margin = new Thickness(2, 2, 2, 2);
                tipImage.Bind(Image.SourceProperty, new Binding("PreviewPhotoSource"));
                tipImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                tipImage.VerticalAlignment = VerticalAlignment.Stretch;
                tipImage.Stretch = Stretch.Uniform;
                tip.Children.Add(tipImage);
                // Unlike PhotoCell, the tooltip sits on the outer border, so the whole tile
                // triggers the preview.
                ToolTip.SetTip(root, tip);
                
                Grid content = new Grid();
                content.RowDefinitions = new RowDefinitions();
                content.RowDefinitions.Capacity = 2;
                content.RowDefinitions.Add(new RowDefinition(new GridLength(1D, GridUnitType.Star)));
                content.RowDefinitions.Add(new RowDefinition(new GridLength(0D, GridUnitType.Auto)));
                root.Child = content;
                
                Image thumb = new Image();
                thumb.Bind(Image.SourceProperty, new Binding("ThumbnailPhotoSource"));
                thumb.Stretch = Stretch.Uniform;
                thumb.Margin = new Thickness(2, 2, 2, 2);
                thumb.VerticalAlignment = VerticalAlignment.Center;
                thumb.HorizontalAlignment = HorizontalAlignment.Center;
                content.Children.Add(thumb);
                
                TextBlock label = new TextBlock();
                Grid.SetRow(label, 1);
                label.Bind(TextBlock.TextProperty, new Binding("FileName"));
                label.Margin = new Thickness(1, 1, 1, 1);
                label.FontSize = 12;
                label.TextWrapping = TextWrapping.Wrap;
                label.TextAlignment = TextAlignment.Center;
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(label);
                
                return root;
            }
            
            /// <summary>
            /// Lists the bound PackageLines collection vertically, building one row per item
            /// through PrintFileRow.
            /// </summary>
            public static object PackageLines(IServiceProvider serviceProvider) {
                ItemsControl root = new ItemsControl();
                root.Bind(ItemsControl.ItemsSourceProperty, new Binding("PackageLines"));
                root.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)PackageLinesPanel(serviceProvider));
                // The template ignores the item and scope arguments. Each row gets its data from
                // the DataContext that ItemsControl gives its item container, so bindings inside
                // the row resolve against that PackageQuantityInfo.
                root.ItemTemplate = new FuncDataTemplate<PackageQuantityInfo>((item, scope) => (Control)PrintFileRow(serviceProvider));
                return root;
            }
            
            public static object PackageLinesPanel(IServiceProvider serviceProvider) {
                StackPanel root = new StackPanel();
                // Setting the orientation at Template priority lets a local value on the panel
                // still take precedence.
                root.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                return root;
            }

            /// <summary>
            /// Delegates to BuildPrintFileRow so PackageLines can use it as its item builder.
            /// </summary>
            public static object PrintFileRow(IServiceProvider serviceProvider) => BuildPrintFileRow();
        }
    }
}

/*
 * Observable folder tree node with an id, a display name and a bindable collection of child nodes.
 * CreateDummyNode makes a placeholder child flagged by IsDummyChild.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class FolderNode : ObservableObject
{
    [ObservableProperty]
    public partial string Id { get; set; } = null!;

    [ObservableProperty]
    public partial string Name { get; set; } = null!;

    [ObservableProperty]
    public partial ObservableCollection<FolderNode> Children { get; set; } =
        new ObservableCollection<FolderNode>();

    [ObservableProperty]
    public partial bool IsDummyChild { get; set; }

    public static FolderNode CreateDummyNode()
    {
        // The placeholder sets Id and Name to empty strings, because the null! initializers leave
        // them null on an ordinary new node.
        return new FolderNode
        {
            Id = string.Empty,
            Name = string.Empty,
            IsDummyChild = true
        };
    }
}

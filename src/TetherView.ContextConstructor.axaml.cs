/*
 * Gives TetherView a constructor that takes any object and makes it the view's DataContext.
 */
namespace DalveTro;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalveTro.ViewModels;
using System.Collections.Concurrent;

public partial class TetherView : UserControl
{
    /// <summary>
    /// Chaining to this() runs the parameterless constructor before DataContext is assigned.
    /// </summary>
    public TetherView(object context) : this()
    {
        DataContext = context;
    }
}

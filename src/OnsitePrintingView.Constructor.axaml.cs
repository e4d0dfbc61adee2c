/*
 * Constructs this Avalonia user control, whose only setup step is loading its markup-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using DalveTro.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.ViewModels;
using Avalonia.Threading;
using static DalveTro.Config;
using CommunityToolkit.Mvvm.Input;
using Avalonia.VisualTree;

namespace DalveTro
{
  public partial class OnsitePrintingView : UserControl
  {
    public OnsitePrintingView()
    {
      // Loads the layout from markup; named controls stay unset until this returns, so any setup
      // touching them must come after it.
      InitializeComponent();
    }
  }
}

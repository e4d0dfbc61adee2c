/*
 * Avalonia user control whose Loaded handler asks its TetherViewModel to load, outside design mode
 * and only when the tether page is allowed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using DalveTro.ViewModels;

namespace DalveTro;

public partial class TetherView : UserControl
{
	public TetherView()
	{
		this.InitializeComponent();

		this.Loaded += TetherView_Loaded;
		this.Unloaded += TetherView_Unloaded;

		// The designer gets a view model from the service helper, set to not busy and with no
		// child page open.
		if (Design.IsDesignMode)
		{
			var vm = ServiceHelper.GetRequiredService<TetherViewModel>();
			vm.IsChildPageOpen = false;
			vm.IsBusy = false;
			DataContext = vm;
		}
	}

	private async void TetherView_Loaded(object? sender, RoutedEventArgs e)
	{
		if (Design.IsDesignMode)
		{
			return;
		}

		// If this flag is off, or DataContext is not a TetherViewModel, loading is skipped
		// silently.
		if (Global.IsTetherPageAllowed)
		{
			if (DataContext is TetherViewModel vm)
			{
				await vm.LoadedAsync();
			}
		}
	}

	private void TetherView_Unloaded(object? sender, RoutedEventArgs e) { }
}

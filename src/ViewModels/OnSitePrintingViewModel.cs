/*
 * Lets an operator browse folders under a configured root, list the JPEG and PDF files of one
 * folder, and queue selected files against up to six print packages, then print the queue.
 * InitializeAsync sets RootFolder and builds the folder tree. LoadPhotosFromFolder fills the photo
 * collections and _photoLookup first, then generates thumbnails in parallel and routes each result
 * back through that lookup. Adding a package to the selected photos creates or updates PrintJobs,
 * whose lines are hooked so that every quantity change re-raises TotalPrintPackages and re-queries
 * PrintCommand. Print walks a snapshot of the jobs and sends each copy to a folder, the preview
 * app or a printer, optionally adding a watermark and a strip.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using DalveTro.Helpers;
using DalveTro.Services.AutoPrint;

namespace DalveTro.ViewModels;

public partial class OnSitePrintingViewModel : ViewModelBase
{
	/// <summary>
	/// Injected services. The preview, print and job-options services carry out the output options.
	/// The thumbnail service is tried first for images, and the Skia converter is the fallback.
	/// </summary>
	private readonly SkiaSharpConverter _skiaSharpConverter;
	private readonly ISettingsService _settingsService;
	private readonly IMessageBoxService _messageBoxService;
	private readonly IPhotoPreviewService _photoPreviewService;
	private readonly IPhotoPrintService _photoPrintService;
	private readonly IPrinterJobOptionsResolver _printerJobOptionsResolver;
	private readonly ILogger<OnSitePrintingViewModel> _logger;
	private readonly ISystemThumbnailService _thumbnailService;

	/// <summary>
	/// Holds the six package configurations. While settings are open it is exposed as
	/// PackageSettingsViewModel, and its CloseRequested event pushes any edits back into the
	/// package view models.
	/// </summary>
	private readonly OnsitePrintingSettingsViewModel printSettingsViewmodel;
	[ObservableProperty]
	private ObservableCollection<FileSystemFolderNode> folderCollection;
	[ObservableProperty]
	private bool isPrintSettingsOpen;
	[ObservableProperty]
	private ViewModelBase packageSettingsViewModel;
	/// <summary>
	/// Typed as object. LoadPhotosFromFolder acts only when the value is a FileSystemFolderNode.
	/// </summary>
	[ObservableProperty]
	private object selectedFolderNode;
	[ObservableProperty]
	private bool isLoadingFolderTree;
	[ObservableProperty]
	private bool isGeneratingThumbnail;
	[ObservableProperty]
	private string progressStatus;
	/// <summary>
	/// Both folder-tree commands require a non-empty RootFolder, so every change re-queries their
	/// CanExecute.
	/// </summary>
	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(LoadFolderTreeDataCommand))]
	[NotifyCanExecuteChangedFor(nameof(RefreshFolderTreeCommand))]
	private string rootFolder;
	[ObservableProperty]
	private string searchText;
	/// <summary>
	/// PhotoCollection holds every listed file of the current folder. FilteredPhotos is the subset
	/// matching SearchText, and SelectedPhotoCollection is the set a package gets added to.
	/// </summary>
	[ObservableProperty]
	private ObservableRangeCollection<PrintPhoto> photoCollection = new();
	[ObservableProperty]
	private ObservableRangeCollection<PrintPhoto> filteredPhotos = new();
	[ObservableProperty]
	private ObservableRangeCollection<PrintPhoto> selectedPhotoCollection = new();
	/// <summary>
	/// Holds one job per file path. Each job's PackageLines are kept in ascending package-index
	/// order by FindInsertIndex.
	/// </summary>
	[ObservableProperty]
	private ObservableRangeCollection<PrintJob> printJobs = new();
	[ObservableProperty]
	private bool isPrinting;
	[ObservableProperty]
	private string printingStatus;

	private readonly object syncRoot = new object();

	/// <summary>
	/// Holds the file list of the current folder, which thumbnail generation iterates. _photoLookup
	/// maps a full path to its PrintPhoto so that a thumbnail finished on a worker thread reaches
	/// the right item. It is concurrent because the parallel workers read it.
	/// </summary>
	private List<FileInfo> _allPhotosFileInfoList = new();
	private readonly ConcurrentDictionary<string, PrintPhoto> _photoLookup = new();


	/// <summary>
	/// Placeholder instances, replaced in InitializePackages by view models tied to the settings'
	/// package configs.
	/// </summary>
	[ObservableProperty]
	private PrintPackageViewModel firstPackage = new PrintPackageViewModel();
	[ObservableProperty]
	private PrintPackageViewModel secondPackage = new PrintPackageViewModel();
	[ObservableProperty]
	private PrintPackageViewModel thirdPackage = new PrintPackageViewModel();
	[ObservableProperty]
	private PrintPackageViewModel fourthPackage = new PrintPackageViewModel();
	[ObservableProperty]
	private PrintPackageViewModel fifthPackage = new PrintPackageViewModel();
	[ObservableProperty]
	private PrintPackageViewModel sixthPackage = new PrintPackageViewModel();

	/// <summary>
	/// Rebuilds FilteredPhotos from PhotoCollection. A blank search copies everything. Otherwise
	/// names are matched by case-insensitive substring, so "img" matches "IMG_0012.jpg". Photos
	/// with a null name never match a non-blank search.
	/// </summary>
	private void ApplyPhotoFilter()
	{
		FilteredPhotos.Clear();

		var filtered = string.IsNullOrWhiteSpace(SearchText)
			? PhotoCollection
			: PhotoCollection.Where(p => p.PhotoName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false);

		FilteredPhotos.AddRange(filtered);
	}

	/// <summary>
	/// Runs whenever SearchText changes, so typing or clearing the search refilters immediately.
	/// </summary>
	partial void OnSearchTextChanged(string value)
	{
		ApplyPhotoFilter();
	}

	/// <summary>
	/// Sums each job's line quantities, with null counted as 0 and each value cast to int. For
	/// example, jobs with lines {2} and {1, 3} give 6. This is a computed property, so every code
	/// path that changes jobs, lines or quantities raises its change notification by hand.
	/// </summary>
	public int TotalPrintPackages
		=>  PrintJobs.Sum(j => j.PackageLines.Sum(l => (int)(l.PackageQuantity ?? 0)));

	/// <summary>
	/// printSettingsViewmodel must be assigned before InitializePackages runs, because that method
	/// returns early when it is null.
	/// </summary>
	public OnSitePrintingViewModel(
		ISettingsService settingsService,
		 ILogger<OnSitePrintingViewModel> logger,
		IMessageBoxService messageBoxService,
		ISystemThumbnailService thumbnailService,
		  IPhotoPreviewService photoPreviewService,
		  IPhotoPrintService photoPrintService
		,IPrinterJobOptionsResolver printerJobOptionsResolver,
		SkiaSharpConverter skiaSharpConverter,
		OnsitePrintingSettingsViewModel onsitePrintingSettingsViewModel
		)
	{
		_logger = logger;
		_settingsService = settingsService;
		_skiaSharpConverter = skiaSharpConverter;
		_messageBoxService = messageBoxService;
		_thumbnailService = thumbnailService;
		_photoPreviewService = photoPreviewService;
		_photoPrintService = photoPrintService;
		_printerJobOptionsResolver = printerJobOptionsResolver;

		printSettingsViewmodel = onsitePrintingSettingsViewModel;
		printSettingsViewmodel.CloseRequested += PrintSettingsViewmodel_CloseRequested;

		// Initialize the print package
		InitializePackages();

		// A selection change re-raises the total and hands a CanExecute refresh for PrintCommand
		// to OnUi.
		SelectedPhotoCollection.CollectionChanged += (s, e) =>
		{
			OnPropertyChanged(nameof(TotalPrintPackages));
			OnUi(() =>
						{
							PrintCommand.NotifyCanExecuteChanged();
						});

		};

		// if a user edits values while a job already exists (package quantity or adding another package)
		PrintJobs.CollectionChanged += PrintJobs_CollectionChanged;
	}

	/// <summary>
	/// Subscribes to the lines that already exist, then to the collection, so that lines added
	/// later get hooked by PackageLines_CollectionChanged.
	/// </summary>
	private void HookJob(PrintJob job)
	{
		// Hook existing lines
		foreach (var line in job.PackageLines)
			HookLine(line);

		// Hook lines being added/removed later
		job.PackageLines.CollectionChanged += PackageLines_CollectionChanged;
	}

	/// <summary>
	/// Reverses HookJob so that a removed job's lines stop raising total updates.
	/// </summary>
	private void UnhookJob(PrintJob job)
	{
		job.PackageLines.CollectionChanged -= PackageLines_CollectionChanged;

		foreach (var line in job.PackageLines)
			UnhookLine(line);
	}

	private void HookLine(PackageQuantityInfo line)
	{
		line.PropertyChanged += Line_PropertyChanged;
	}

	private void UnhookLine(PackageQuantityInfo line)
	{
		line.PropertyChanged -= Line_PropertyChanged;
	}

	/// <summary>
	/// Hooks jobs that arrive and unhooks jobs that leave. This is how a job added in
	/// PackageAddedToPrintJob gets the lines it was built with hooked.
	/// </summary>
	private void PrintJobs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.NewItems != null)
		{
			foreach (PrintJob job in e.NewItems)
				HookJob(job);
		}

		if (e.OldItems != null)
		{
			foreach (PrintJob job in e.OldItems)
				UnhookJob(job);
		}

		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
							{
								PrintCommand.NotifyCanExecuteChanged();
							});
	}

	/// <summary>
	/// Keeps line subscriptions in step with lines inserted into or removed from a job, then
	/// refreshes the total and the Print command state.
	/// </summary>
	private void PackageLines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.NewItems != null)
		{
			foreach (PackageQuantityInfo line in e.NewItems)
				HookLine(line);
		}

		if (e.OldItems != null)
		{
			foreach (PackageQuantityInfo line in e.OldItems)
				UnhookLine(line);
		}

		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
							{
								PrintCommand.NotifyCanExecuteChanged();
							});
	}

	/// <summary>
	/// Only PackageQuantity affects the total, so changes to other properties are ignored.
	/// </summary>
	private void Line_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(PackageQuantityInfo.PackageQuantity))
		{
			OnPropertyChanged(nameof(TotalPrintPackages));
			OnUi(() =>
			{
				PrintCommand.NotifyCanExecuteChanged();
			});
		}
	}

	/// <summary>
	/// Handle close print settings view event
	/// </summary>
	private void PrintSettingsViewmodel_CloseRequested()
	{
		// Close settings
		IsPrintSettingsOpen = false;
		// Clearing the hosted view model and then refreshing means the package view models pick up
		// whatever was edited in settings.
		PackageSettingsViewModel = null;

		// Refresh each package with any changes made in setting
		RefreshPackagesFromSettings();
	}

	/// <summary>
	/// Create setting view model and setting instance for each package
	/// </summary>
	private void InitializePackages()
	{
		// Each package gets its index string "1" to "6". These are the same keys NumberKey maps
		// and ParseIndex sorts by. Each package's AddedToPrintJob event is then routed to
		// PackageAddedToPrintJob.
		if (printSettingsViewmodel == null)
			return;

		FirstPackage = new PrintPackageViewModel("1", printSettingsViewmodel.FirstPackage);
		SecondPackage = new PrintPackageViewModel("2", printSettingsViewmodel.SecondPackage);
		ThirdPackage = new PrintPackageViewModel("3", printSettingsViewmodel.ThirdPackage);
		FourthPackage = new PrintPackageViewModel("4", printSettingsViewmodel.FourthPackage);
		FifthPackage = new PrintPackageViewModel("5", printSettingsViewmodel.FifthPackage);
		SixthPackage = new PrintPackageViewModel("6", printSettingsViewmodel.SixthPackage);

		SubscribeAddToPrintJobEvent(FirstPackage);
		SubscribeAddToPrintJobEvent(SecondPackage);
		SubscribeAddToPrintJobEvent(ThirdPackage);
		SubscribeAddToPrintJobEvent(FourthPackage);
		SubscribeAddToPrintJobEvent(FifthPackage);
		SubscribeAddToPrintJobEvent(SixthPackage);
	}

 /// <summary>
 /// Update the settings for each package based on the settings view model for package
 /// </summary>
 public void RefreshPackagesFromSettings()
	{
		// Config is reassigned on the existing instances. Print reads line.Package.Config at print
		// time, so lines already queued also use the updated configuration.
		if (printSettingsViewmodel == null)
			return;

		// Update existing package view models, don't recreate them
		// This keeps the subscriptions intact
		FirstPackage.IsEnabled = printSettingsViewmodel.FirstPackage.IsEnabled;
		FirstPackage.PackageName = printSettingsViewmodel.FirstPackage.PackageName;
		FirstPackage.Config = printSettingsViewmodel.FirstPackage;

		SecondPackage.IsEnabled = printSettingsViewmodel.SecondPackage.IsEnabled;
		SecondPackage.PackageName = printSettingsViewmodel.SecondPackage.PackageName;
		SecondPackage.Config = printSettingsViewmodel.SecondPackage;

		ThirdPackage.IsEnabled = printSettingsViewmodel.ThirdPackage.IsEnabled;
		ThirdPackage.PackageName = printSettingsViewmodel.ThirdPackage.PackageName;
		ThirdPackage.Config = printSettingsViewmodel.ThirdPackage;

		FourthPackage.IsEnabled = printSettingsViewmodel.FourthPackage.IsEnabled;
		FourthPackage.PackageName = printSettingsViewmodel.FourthPackage.PackageName;
		FourthPackage.Config = printSettingsViewmodel.FourthPackage;

		FifthPackage.IsEnabled = printSettingsViewmodel.FifthPackage.IsEnabled;
		FifthPackage.PackageName = printSettingsViewmodel.FifthPackage.PackageName;
		FifthPackage.Config = printSettingsViewmodel.FifthPackage;

		SixthPackage.IsEnabled = printSettingsViewmodel.SixthPackage.IsEnabled;
		SixthPackage.PackageName = printSettingsViewmodel.SixthPackage.PackageName;
		SixthPackage.Config = printSettingsViewmodel.SixthPackage;
		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
						{
							PrintCommand.NotifyCanExecuteChanged();
						});
	}

	/// <summary>
	/// Extracts the number 
	/// </summary>
	/// <returns></returns>
	private static int ParseIndex(string s)
	{
		// "1"... are used
		return int.TryParse(s, out var n) ? n : int.MaxValue; // put unknowns at the end
	}

	/// <summary>
	/// if the package line is not in the collection, return the index of the package in the collection
	/// </summary>
	/// <param name="lines"></param>
	/// <param name="newKey"></param>
	/// <returns></returns>
	private static int FindInsertIndex(ObservableCollection<PackageQuantityInfo> lines, int newKey)
	{
		// Finds the first line whose parsed index is greater than newKey. For lines "1","4" and
		// newKey 3, it stops at i=1, so the new line lands between them. Equal keys go after
		// existing ones. Unparseable indexes sort as int.MaxValue and stay at the end.
		int i;
		for (i = 0; i < lines.Count; i++)
		{
			// line.PackageIndex is "1".. "6" in your case
			var key = ParseIndex(lines[i].PackageIndex);
			if (key > newKey)
				break; // insert before this item
		}
		return i; // either the insertion index, or lines.Count (append)
	}

	/// <summary>
	/// Handle publish PackageAdded event
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private void PackageAddedToPrintJob(object sender, AddedToPrintJobEventArgs e)
	{
		// Does nothing when nothing is selected, so pressing a package key without a selection
		// leaves the queue unchanged.
		if (SelectedPhotoCollection == null || SelectedPhotoCollection.Count == 0)
			return;

		// Iterates a copy of the selection. For each photo it either bumps an existing line, adds
		// a line to the photo's job, or creates a new job.
		var pkg = e.Package;

		foreach (var photo in SelectedPhotoCollection.ToList())
		{
			// Jobs are keyed by exact file path, so the same photo added under several packages
			// shares one job.
			var existingJob = PrintJobs.FirstOrDefault(j => j.FilePath == photo.PhotoPath);

			// A line is found by comparing its Package with the package that raised the event.
			if (existingJob != null)
			{
				// If it has line for the package, increment the count
				var existingLine = existingJob.PackageLines
					.FirstOrDefault(pl => pl.Package == pkg);

				if (existingLine != null)
				{
					// A repeat press adds one copy; for example, a quantity of 2 becomes 3, and
					// null is treated as 0.
					existingLine.PackageQuantity = (existingLine.PackageQuantity ?? 0) + 1;
				}
				else
				{
					// Create line item for the package in the existing print job
					var index = FindInsertIndex(existingJob.PackageLines, ParseIndex(pkg.Index));

					// Inserting at the computed position keeps the lines ordered by package index.
					// The insert raises PackageLines_CollectionChanged, which hooks the new line.
					existingJob.PackageLines.Insert(index, new PackageQuantityInfo
					{
						Package = pkg,
						PackageIndex = pkg.Index,
						PackageName = pkg.PackageName,
						PackageQuantity = 1
					});
				}
			}
			else
			{
				// Picture is not in the print job, then add the picture with package

				var newJob = new PrintJob
				{
					FilePath = photo.PhotoPath,
					FileName = photo.PhotoName,
					ThumbnailPhotoSource = photo.ThumbnailPhotoSource
				};

				// Create line item for the package in print job
				var index = FindInsertIndex(newJob.PackageLines, ParseIndex(pkg.Index));

				// The line is inserted before the job joins PrintJobs. HookJob then subscribes to
				// it when the Add below raises the collection change.
				newJob.PackageLines.Insert(index, new PackageQuantityInfo
				{
					Package = pkg,
					PackageIndex = pkg.Index,
					PackageName = pkg.PackageName,
					PackageQuantity = 1
				});

				// Adding the job raises PrintJobs_CollectionChanged, which hooks the job and its
				// lines.
				PrintJobs.Add(newJob);
			}
		}

		// The total is raised once more after the whole selection has been processed.
		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
			{
				PrintCommand.NotifyCanExecuteChanged();
			});
	}

	/// <summary>
	/// Subscribe for "PackageAdded" event
	/// </summary>
	/// <param name="package"></param>
	private void SubscribeAddToPrintJobEvent(PrintPackageViewModel package)
	{
		// Removing first makes repeated calls leave exactly one subscription; removing a handler
		// that was never attached has no effect.
		if (package != null)
		{
			// First, unsubscribe to prevent duplicate subscriptions
			package.AddedToPrintJob -= PackageAddedToPrintJob;

			// Then subscribe
			package.AddedToPrintJob += PackageAddedToPrintJob;
		}
	}

	/// <summary>
	/// Unsubscribe for "PackageAdded" event
	/// </summary>
	/// <param name="package"></param>
	private void UnsubscribeAddToPrintJobEvent(PrintPackageViewModel package)
	{
		if (package != null)
		{
			package.AddedToPrintJob -= PackageAddedToPrintJob;
		}
	}

	/// <summary>
	/// The saved root is applied only if it is non-empty and still exists on disk. Otherwise
	/// RootFolder stays unset and the tree commands stay disabled.
	/// </summary>
	public async Task InitializeAsync()
	{
		var rootFolder = _settingsService.OnSitePrintingRootFolder;

		if(!string.IsNullOrEmpty(rootFolder) && System.IO.Path.Exists(rootFolder))
		{
			RootFolder = rootFolder;

			await LoadFolderTreeData();
		}
	}

	/// <summary>
	/// Maps the keys "1" to "6" to packages. Other keys, non-string parameters and disabled
	/// packages are ignored. Otherwise it runs the package's own AddToPrintJobCommand.
	/// </summary>
	[RelayCommand]
	private void NumberKey(object param)
	{
		if (param is not string key) return;

		var pkg = key switch
		{
			"1" => FirstPackage,
			"2" => SecondPackage,
			"3" => ThirdPackage,
			"4" => FourthPackage,
			"5" => FifthPackage,
			"6" => SixthPackage,
			_ => null
		};
		
		if (pkg?.IsEnabled == true) pkg.AddToPrintJobCommand.Execute(null);
	}

	/// <summary>
	/// Exposes the settings view model for the view to host. Closing it is handled by
	/// PrintSettingsViewmodel_CloseRequested.
	/// </summary>
	[RelayCommand]
	private void OpenSettings()
	{
		PackageSettingsViewModel = printSettingsViewmodel;
		IsPrintSettingsOpen = true;
	}

	/// <summary>
	/// Clears the queue and re-evaluates whether Print is allowed.
	/// </summary>
	[RelayCommand]
	private void ClearPrintJobs()
	{
		PrintJobs.Clear();
		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
			{
				PrintCommand.NotifyCanExecuteChanged();
			});
	}

	/// <summary>
	/// Removes one job and re-evaluates the total and the Print command.
	/// </summary>
	[RelayCommand]
	private void RemovePrintJob(PrintJob printJob)
	{
		PrintJobs.Remove(printJob);
		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
			{
				PrintCommand.NotifyCanExecuteChanged();
			});
	}

	/// <summary>
	/// Print is enabled only when at least one copy is queued.
	/// </summary>
	public bool CanPrintPackages => TotalPrintPackages > 0;
	
	/// <summary>
	/// Walks the queued jobs and prints each package line's copies in package-index order. A job
	/// leaves the queue only if none of its lines failed, so failed jobs remain and can be printed
	/// again.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanPrintPackages))]
   private async Task Print()
{
   	// Prevent double-start (double-click / command re-entry)
    if (IsPrinting)
        return;

    // Safety check (in case CanExecute is not re-evaluated yet)
    if (PrintJobs.Count == 0 || TotalPrintPackages == 0)
        return;

	// capture the collection we will iterate (optional)
	var jobs = PrintJobs.ToList();
	// Captures the total at the start so the status reads as progress over the whole run, for
	// example "Printing 3 of 5".
	var total = TotalPrintPackages;
	var current = 0;

	IsPrinting = true;
	PrintingStatus = $"Printing {current} of {total}";

    try
    {
	    // Iterates a copy, so PrintJobs.Remove inside the loop does not disturb the enumeration.
	    foreach (var job in jobs)
	    {
		    // Set to false by any missing config, invalid destination or failed copy, which keeps
		    // the job queued.
		    var allPrinted = true;
		    // Orders the lines by numeric package index so that output follows package order
		    // regardless of line order.
		    var orderedLines = job.PackageLines
			    .OrderBy(l => ParseIndex(l.PackageIndex))
			    .ToList();

		    foreach (var line in orderedLines)
		    {
			    // Rounds the quantity away from zero, so 2.5 gives 3 copies and 0.4 gives 0, which
			    // skips the line.
			    int copies = (int)Math.Round(line.PackageQuantity ?? 0, MidpointRounding.AwayFromZero);
			    if (copies <= 0) continue;

			    var pkg = line.Package;
			    var config = pkg?.Config;

			    // A line without a config is reported and marked failed, and the remaining lines
			    // still print.
			    if (config == null)
			    {
				    await _messageBoxService.ShowError("Error",
					    $"Package configuration not found for {line.PackageName ?? line.PackageIndex}.");
				    allPrinted = false;
				    continue;
			    }

			    // Lines for disabled packages are skipped without marking a failure, so they do
			    // not keep the job queued.
			    if (!config.IsEnabled)
				    continue;

			    // Validate folder destination
			    if (config.SelectedOutputOption.Value == OutputOption.Folder &&
			        string.IsNullOrWhiteSpace(config.DestinationPath))
			    {
				    // Folder output with a blank destination is reported and the line is skipped
				    // as a failure.
				    await _messageBoxService.ShowError("Error", $"{config.PackageName} has an invalid destination path. Skipping.");
				    allPrinted = false;
				    continue;
			    }

			    // Each copy is processed separately. For folder output, each copy gets its own
			    // numbered file through GetNextFileName.
			    for (int i = 0; i < copies; i++)
			    {
				    // File and image work runs on the thread pool. Exceptions it throws surface at
				    // the await and end the whole run in the catch below.
				    var success = await Task.Run(() => ProcessPhoto(job.FilePath, config));
				    if (!success)
				    {
					    await _messageBoxService.ShowError("Error", $"Error printing photo :{job.FilePath}.");
					    allPrinted = false;
				    }

				    // Copies are counted whether or not they succeeded.
				    current++;
				    PrintingStatus = $"Printing {current} of {total}";
			    }
		    }

		    // Remove job only after all lines printed
		    if (allPrinted)
			    PrintJobs.Remove(job);
	    }
	}
    catch (Exception)
    {
        // Jobs already removed stay removed, and jobs not yet reached stay queued.
        await _messageBoxService.ShowError("Error", $"An error occurred while processing the print queue.");
    }
	finally
    {
        // Always clears the busy state and re-queries Print, since the total usually changed.
        IsPrinting = false;
		PrintingStatus = string.Empty;
		OnPropertyChanged(nameof(TotalPrintPackages));
		OnUi(() =>
			{
				PrintCommand.NotifyCanExecuteChanged();
			});
	}
}


	/// <summary>
	/// Process photo/pdf with the given print package
	/// </summary>
	/// <param name="photoPath"></param>
	/// <param name="pkgSettings"></param>
	private bool ProcessPhoto(string photoPath, PrintPagePackageConfigViewModel pkgSettings)
	{
		// Returns false for a blank or missing path. PDFs take their own route. Folder and preview
		// outputs report true once they return, while printer output reports the print service's
		// result.
		if (string.IsNullOrWhiteSpace(photoPath) || !File.Exists(photoPath)) return false;
		
		var fileInfo = new FileInfo(photoPath);

		if (PdfPreviewHelper.IsPdf(fileInfo.FullName))
		{
			return ProcessPdf(fileInfo, pkgSettings);
		}

		switch (pkgSettings.SelectedOutputOption.Value)
		{
			case OutputOption.Folder:
				PrintToFolder(fileInfo, pkgSettings);
				return true;
			case OutputOption.DefaultPreviewApp:
				PrintToPreviewApp(pkgSettings, fileInfo);
				return true;
			case OutputOption.DefaultPrinter:
				return PrintToDefaultPrinter(pkgSettings, fileInfo);
			default:
				return false;
		}
	}

	/// <summary>
	/// Handles PDFs as files, never as images: folder output copies them unchanged, and no
	/// watermark or strip is applied.
	/// </summary>
	private bool ProcessPdf(FileInfo fileInfo, PrintPagePackageConfigViewModel pkgSettings)
	{
		switch (pkgSettings.SelectedOutputOption.Value)
		{
			case OutputOption.Folder:
			{
				var destinationFolder = pkgSettings.DestinationPath;
				// CreateDirectory does nothing if the folder already exists.
				Directory.CreateDirectory(destinationFolder);

				var baseFilePath = Path.Combine(destinationFolder, fileInfo.Name);
				var filePath = GetNextFileName(baseFilePath);

				// GetNextFileName has already picked an unused name, so overwrite only matters if
				// the file appears in between.
				File.Copy(fileInfo.FullName, filePath, overwrite: true);
				return true;
			}
			case OutputOption.DefaultPreviewApp:
				// The preview service's result becomes this copy's success flag.
				return _photoPreviewService.OpenPreview(fileInfo.FullName);

			case OutputOption.DefaultPrinter:
			{
				// A blank printer selection becomes null, and null is passed on to both the
				// options resolver and the print service.
				var printerName = GetSelectedPrinterName(pkgSettings);

				// PDFs: no per-manipulation options & no extra printer options
				if (!_printerJobOptionsResolver.TryResolve(pkgSettings, printerName, out var options))
					return false;

				return _photoPrintService.Print(fileInfo.FullName, printerName, options);
			}

			default:
				return false;
		}
	}

	/// <summary>
	/// Print with the given options
	/// </summary>
	/// <param name="pkgSettings"></param>
	/// <param name="fileInfo"></param>
	private bool PrintToDefaultPrinter(PrintPagePackageConfigViewModel pkgSettings, FileInfo fileInfo)
	{
		// Resolves printer options before any image work, so a resolution failure costs nothing
		// and returns false.
		var hasManipulation = pkgSettings.IsWatermarkEnabled || pkgSettings.AddAditionalStrip;
		var printer = GetSelectedPrinterName(pkgSettings);
		if (!_printerJobOptionsResolver.TryResolve(pkgSettings, printerName: printer, out var options))
			return false;
		// With no watermark or strip, the original file is printed as it is.
		if (!hasManipulation)
		{
			return _photoPrintService.Print(fileInfo.FullName, printer, options);
		}

		// Computes the strip text up front; it is empty for options that draw no file name.
		var additionStripText = GetAdditionalStripText(fileInfo, pkgSettings);

		// The builder loads the source image and is disposed when the method ends.
		using var builder = new SkiaImageBuilder(fileInfo.FullName);

		if (pkgSettings.IsWatermarkEnabled)
			builder.AddWatermark(pkgSettings.WatermarkFilePath);

		if (pkgSettings.AddAditionalStrip)
		{
			// Adds the strip using the shared photo and strip dimensions in inches.
			builder.AddStrip(AutoPrintPackageOutput.PhotoShortInches, AutoPrintPackageOutput.PhotoLongInches, AutoPrintPackageOutput.StripInches);

			// Chooses the strip content. The two file-name options differ only in the text
			// GetAdditionalStripText returns.
			switch (pkgSettings.SelectedFileNameOption.Value)
			{
				case FileNameOption.NoText:
					break;

				case FileNameOption.AddFileName:
				case FileNameOption.AddPathAndFileName:
					builder.AddTextToStrip(additionStripText);
					break;

				case FileNameOption.GraphicsOnly:
					builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
					break;

				case FileNameOption.GraphicsAndFileName:
					builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
					// When a graphic shares the strip, the text goes at the end and the font is
					// not auto-sized.
					builder.AddTextToStrip(additionStripText,autoSizeFont:false, location: StripTextLocation.End);
					break;
			}
		}

		// The composed image is encoded as PNG.
		var pngBytes = builder.ToPngBytes();

		// Sends the PNG bytes under the original file name, with the options resolved above.
		return _photoPrintService.Print(pngBytes, "image/png", fileInfo.Name, printer, options);
	}

	/// <summary>
	/// Get the selected printer for the package
	/// </summary>
	/// <param name="pkgSettings"></param>
	/// <returns></returns>
	private static string GetSelectedPrinterName(PrintPagePackageConfigViewModel pkgSettings)
	{
		// Returns the configured printer name, or null when it is blank.
		return !string.IsNullOrWhiteSpace(pkgSettings.SelectedPrinterName)
			? pkgSettings.SelectedPrinterName
			: null;
	}

	/// <summary>
	/// Preview the image with package settings
	/// </summary>
	/// <param name="pkgSettings"></param>
	/// <param name="fileInfo"></param>
	private void PrintToPreviewApp(PrintPagePackageConfigViewModel pkgSettings, FileInfo fileInfo)
	{
		// Errors are logged and shown, and never rethrown. The message box is not awaited, and
		// ProcessPhoto reports the copy as successful either way.
		try
		{
			string previewPath;

			var hasManipulation = pkgSettings.IsWatermarkEnabled || pkgSettings.AddAditionalStrip;

			// No watermark/strip -> preview original file path
			if (!hasManipulation)
			{
				// Same behavior as PrintToFolder: ALWAYS open preview
				previewPath = fileInfo.FullName;
				// Unmodified images open directly from their original location, and OpenPreview's
				// result is not checked.
				_photoPreviewService.OpenPreview(previewPath);
				return;
			}

			// From here the composition steps are the same as in PrintToDefaultPrinter, but the
			// result goes to the preview app.
			var additionStripText = GetAdditionalStripText(fileInfo, pkgSettings);

			// Watermark/strip -> build in memory and save to a temp PNG for preview
			using var builder = new SkiaImageBuilder(fileInfo.FullName);

			if (pkgSettings.IsWatermarkEnabled)
				builder.AddWatermark(pkgSettings.WatermarkFilePath);

			if (pkgSettings.AddAditionalStrip)
			{
				builder.AddStrip(AutoPrintPackageOutput.PhotoShortInches, AutoPrintPackageOutput.PhotoLongInches, AutoPrintPackageOutput.StripInches);

				switch (pkgSettings.SelectedFileNameOption.Value)
				{
					case FileNameOption.NoText:
						break;

					case FileNameOption.AddFileName:
					case FileNameOption.AddPathAndFileName:
						builder.AddTextToStrip(additionStripText);
						break;

					case FileNameOption.GraphicsOnly:
						builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
						break;

					case FileNameOption.GraphicsAndFileName:
						builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
						builder.AddTextToStrip(additionStripText, autoSizeFont: false, location: StripTextLocation.End);
						break;
				}
			}

			var pngBytes = builder.ToPngBytes();

			var baseName = Path.GetFileNameWithoutExtension(fileInfo.Name);
			// The composed PNG is written to the temp folder under the source name, because the
			// preview service opens a path.
			previewPath = SavePngPreviewToTemp(pngBytes, baseName);

			_photoPreviewService.OpenPreview(previewPath);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error opening photo preview for {PhotoPath}", fileInfo.FullName);
			_ = _messageBoxService.ShowError("Error", $"Failed to open photo preview for {fileInfo.Name}.");
		}
	}

	/// <summary>
	/// Get the temp directory where print preview images are saved
	/// </summary>
	/// <returns></returns>
	private static string GetPreviewTempFolder()
	{
		// Creates the preview temp folder on demand before returning it.
		var folder = Global.PrintPreviewTempDir;
		Directory.CreateDirectory(folder);
		return folder;
	}

	/// <summary>
	/// Save the preview version of the image to a temporary folder
	/// </summary>
	/// <param name="pngBytes"></param>
	/// <param name="baseName"></param>
	/// <returns></returns>
	private static string SavePngPreviewToTemp(byte[] pngBytes, string baseName)
	{
		var folder = GetPreviewTempFolder();

		// A blank base name falls back to "Preview", so the file still gets a readable prefix.
		var safeBaseName = string.IsNullOrWhiteSpace(baseName) ? "Preview" : baseName;

		// Unique-ish name to avoid collisions, still stable enough to find
		var filename = $"{safeBaseName}_{Guid.NewGuid():N}.png";
		// A GUID suffix gives every preview a distinct file, so repeated previews of the same
		// photo do not overwrite each other.
		var fullPath = Path.Combine(folder, filename);

		// Writes the PNG bytes and returns the path for the preview service to open.
		File.WriteAllBytes(fullPath, pngBytes);
		return fullPath;
	}

	/// <summary>
	/// Save the image to the folder (destination) with the given print package
	/// </summary>
	/// <param name="pkgSettings"></param>
	/// <param name="fileInfo"></param>
	private void PrintToFolder(FileInfo fileInfo,
		PrintPagePackageConfigViewModel pkgSettings)
	{
		// Creates the destination folder if needed, then writes each copy to a new name built from
		// the source file name.
		var destinationFolder = pkgSettings.DestinationPath;
		Directory.CreateDirectory(destinationFolder);
		// base output path (even if it already exists)
		var baseFilePath = Path.Combine(destinationFolder, fileInfo.Name);
		// keeps "filename.jpg" but avoid overwriting
		var filePath = GetNextFileName(baseFilePath);
		// Without a watermark or strip, the source bytes are copied as they are.
		var hasManipulation = pkgSettings.IsWatermarkEnabled || pkgSettings.AddAditionalStrip;
		if (!hasManipulation)
		{
			// Copies the source file unchanged to the free name.
			File.Copy(fileInfo.FullName, filePath, overwrite: true);
			return;
		}

		// Otherwise the image is composed the same way as for printing, then saved as JPEG under
		// the chosen name, which keeps the source extension.
		var additionStripText = GetAdditionalStripText(fileInfo, pkgSettings);
		using var builder = new SkiaImageBuilder(fileInfo.FullName);
		if (pkgSettings.IsWatermarkEnabled)
			builder.AddWatermark(pkgSettings.WatermarkFilePath);
		if (pkgSettings.AddAditionalStrip)
		{
			// Adds the strip at the same fixed dimensions used by the other outputs.
			builder.AddStrip(AutoPrintPackageOutput.PhotoShortInches, AutoPrintPackageOutput.PhotoLongInches, AutoPrintPackageOutput.StripInches);
			switch (pkgSettings.SelectedFileNameOption.Value)
			{
				case FileNameOption.NoText:
					break;
				case FileNameOption.AddFileName:
				case FileNameOption.AddPathAndFileName:
					builder.AddTextToStrip(additionStripText);
					break;
				case FileNameOption.GraphicsOnly:
					builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
					break;
				case FileNameOption.GraphicsAndFileName:
					builder.AddGraphicToStrip(pkgSettings.GraphicsFilePath);
					builder.AddTextToStrip(additionStripText,autoSizeFont:false, location: StripTextLocation.End);
					break;
			}
		}
		// Always save as JPG for Folder output
		builder.SaveAsJpeg(filePath);
	}
	
	/// <summary>
	/// Returns the file name for AddFileName and GraphicsAndFileName, the full path for
	/// AddPathAndFileName, and an empty string otherwise. A null file, null settings or no selected
	/// option also give an empty string.
	/// </summary>
	private string GetAdditionalStripText(FileInfo photoFileInfo, PrintPagePackageConfigViewModel pkgSettings)
	{
		if (photoFileInfo == null || pkgSettings == null)
			return string.Empty;

		var option = pkgSettings.SelectedFileNameOption?.Value;

		return option switch
		{
			FileNameOption.AddFileName => photoFileInfo.Name,
			FileNameOption.AddPathAndFileName => photoFileInfo.FullName,
			FileNameOption.GraphicsAndFileName => photoFileInfo.Name,
			_ => string.Empty
		};
	}
	
	/// <summary>
	/// Gets the next available file name if the original already exists.
	/// </summary>
	public static string GetNextFileName(string filePath)
	{
		// Tries the original path first, then appends -1, -2 and so on. If a.jpg and a-1.jpg
		// exist, it returns a-2.jpg.
		var extension = Path.GetExtension(filePath);
		var baseName = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
		int counter = 0;
		var newFilePath = filePath;
		while (File.Exists(newFilePath))
		{
			counter++;
			newFilePath = $"{baseName}-{counter}{extension}";
		}
		return newFilePath;
	}

	/// <summary>
	/// Setting SearchText to empty triggers ApplyPhotoFilter, which restores the full list.
	/// </summary>
	[RelayCommand]
	private void ClearFilterPhotos()
	{
		SearchText = string.Empty;
	}

	/// <summary>
	/// Gates both folder-tree commands on a non-empty RootFolder.
	/// </summary>
	private bool CanLoadFolderTree => !string.IsNullOrEmpty(RootFolder);
	[RelayCommand(CanExecute = nameof(CanLoadFolderTree))]
	public async Task LoadFolderTreeData()
	{
		// Rechecked here because the method is also called directly from InitializeAsync.
		if (string.IsNullOrEmpty(RootFolder)) return;
		IsLoadingFolderTree = true;
		try
		{
			// Builds a new collection and assigns it, so the view sees a single replacement rather
			// than piecemeal changes.
			FolderCollection?.Clear();
			var rootNodes = new ObservableCollection<FileSystemFolderNode>();
			// Load on background thread
			
			var rootNode = await Task.Run(() => DirectoryHelper.CreateNodeWithDummy(RootFolder));
			// The tree has exactly one root, the configured folder, and its node is built on a
			// background thread.
			rootNodes.Add(rootNode);
			FolderCollection = rootNodes;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error loading root data");
		}
		finally
		{
			IsLoadingFolderTree = false;
		}
	}

	/// <summary>
	/// Updates the loaded tree in place and keeps expansion state. It does nothing until
	/// LoadFolderTreeData has produced a tree.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanLoadFolderTree))]
	public async Task RefreshFolderTreeAsync()
	{
		if (string.IsNullOrWhiteSpace(RootFolder) || FolderCollection == null || FolderCollection.Count == 0)
			return;

		try
		{
			IsLoadingFolderTree = true;
			// Iterates a copy, since refreshing may change the node collections.
			var nodes = FolderCollection.ToList();
			foreach (var rootNode in nodes)
			{
				await RefreshNodeAsync(rootNode);
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error refreshing folder tree");
		}
		finally
		{
			IsLoadingFolderTree = false;
		}
	}
	/// <summary>
	/// Re-reads a node's subfolders off the UI thread and merges them into its children. It then
	/// recurses only into children that are expanded.
	/// </summary>
	private async Task RefreshNodeAsync(FileSystemFolderNode node)
	{
		var subDirs = await Task.Run(() => DirectoryHelper.GetSubDirsSafe(node.FullPath));
		DirectoryHelper.SyncChildren(node, subDirs);

		// A collapsed node with subfolders is reset to a single "Loading..." placeholder and
		// marked unloaded, so expanding it reloads fresh data. A node without subfolders is
		// emptied and marked loaded.
		if (!node.IsExpanded)
		{
			if (subDirs.Length > 0 && (node.Children.Count == 0 || !node.Children[0].IsDummy))
			{
				node.Children.Clear();
				node.Children.Add(new FileSystemFolderNode { Name = "Loading...", IsDummy = true });
				node.IsChildrenLoaded = false;
			}
			else if (subDirs.Length == 0)
			{
				node.Children.Clear();
				node.IsChildrenLoaded = true;
			}
			return;
		}

		// Only real, expanded children are refreshed. For example, in A expanded with B expanded
		// and C collapsed, B is refreshed recursively while C only gets the placeholder treatment.
		var expandedChildren = node.Children.Where(c => !c.IsDummy && c.IsExpanded).ToList();
		foreach (var child in expandedChildren)
		{
			await RefreshNodeAsync(child);
		}
	}

	/// <summary>
	/// Resets the photo state: the search, all three photo lists, the lookup and the file list.
	/// </summary>
	public void ClearLoadedThumbnails()
	{
		ProgressStatus = string.Empty;
		IsGeneratingThumbnail = false;
		ClearFilterPhotos();
		PhotoCollection.Clear();
		FilteredPhotos.Clear();
		SelectedPhotoCollection.Clear();
		_photoLookup.Clear();
		_allPhotosFileInfoList = new List<FileInfo>();
	}

	#region Thumbnail generation

	/// <summary>
	/// Lists a folder's JPEG, JPEG and PDF files by name, adds placeholder photos in batches, then
	/// fills in thumbnails in parallel.
	/// </summary>
	[RelayCommand]
	public async Task LoadPhotosFromFolder(CancellationToken cancellationToken = default)
	{
		var totalPhotos = 0;
		try
		{
			// Does nothing unless a folder node is selected.
			if (SelectedFolderNode is not FileSystemFolderNode selectedFolder)
				 return;

				var folderPath = selectedFolder.FullPath;
				// A missing or blank folder clears everything already shown, so no photos from the
				// previous folder remain.
				if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
				{
					ClearLoadedThumbnails();
					return;
				}

			// Marks the load as busy and shows a loading message while the file list is built.
			IsGeneratingThumbnail = true;
			ProgressStatus = "Loading photos...";

			// Clear existing state on UI thread
			ClearFilterPhotos();
			// SearchText was just cleared, so the batches below can go straight into
			// FilteredPhotos without filtering.
			PhotoCollection.Clear();
			FilteredPhotos.Clear();
			SelectedPhotoCollection.Clear();
			_photoLookup.Clear();

			// Get files (fast)
			_allPhotosFileInfoList = DirectoryHelper
				.GetNonHiddenFiles(folderPath, ["*.jpg", "*.jpeg", "*.pdf"])
				.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
				.ToList();

			// Create placeholder items with file paths for sorting
			var counter = 0;
			// Read by the progress callback, so it must be set before the first Report.
			totalPhotos = _allPhotosFileInfoList.Count;

			// Progress reporter that updates ProgressStatus safely from any thread
			IProgress<int> progress = new Progress<int>(currentNo => ProgressStatus = $"Loading photo.. {currentNo} of {totalPhotos}" );


			// Add to collection in batches (more efficient than adding one by one)
			var batch = new List<PrintPhoto>(100);

			// Adds each file as a photo without a thumbnail, to be filled in later through
			// _photoLookup.
			foreach (var photo in _allPhotosFileInfoList)
			{
				// Cancellation stops adding and returns with a partial list, and the finally block
				// clears the busy state.
				if (cancellationToken.IsCancellationRequested) return;

				var printPhoto = new PrintPhoto
				{
					PhotoPath = photo.FullName,
					PhotoName = photo.Name,
					ThumbnailPhotoSource = null,
					IsSelected = false
				};

				batch.Add(printPhoto);
				// The lookup is keyed by full path, which is the key GenerateThumbnailsAsync uses.
				_photoLookup[photo.FullName] = printPhoto;

				counter++;
				progress.Report(counter);

				// Add batch every 100 items
				if (batch.Count >= 100)
				{
					// Adding in groups of 100 limits collection notifications. For 250 files,
					// there are two batch adds, each followed by a short delay, then a final add
					// of 50.
					PhotoCollection.AddRange(batch);
					FilteredPhotos.AddRange(batch);
					batch.Clear();

					// Small delay to let UI breathe
					await Task.Delay(10);
				}
			}

			// Add remaining items
			if (batch.Count > 0)
			{
				PhotoCollection.AddRange(batch);
				FilteredPhotos.AddRange(batch);
				batch.Clear();
				// The last partial batch is added, followed by a short pause before thumbnails
				// start.
				await Task.Delay(50);
			}

			ProgressStatus = string.Empty;
			// The busy indicator is cleared before thumbnails start, so the list is usable while
			// they fill in.
			IsGeneratingThumbnail = false;
			// Generate thumbnails in background (properly)
			await GenerateThumbnailsAsync(cancellationToken);


		}
		catch (Exception ex)
		{
			// Failures are logged and the loading status is reset, so the view never stays stuck
			// in a busy state.
			ProgressStatus = string.Empty;
			IsGeneratingThumbnail = false;
			_logger.LogError(ex, "Error loading photos");
		}
		finally
		{
			ProgressStatus = string.Empty;
			IsGeneratingThumbnail = false;
		}
	}

	/// <summary>
	/// Generates a thumbnail for every listed file in parallel and hands each result to its
	/// PrintPhoto. Cancellation ends the run quietly.
	/// </summary>
	private async Task GenerateThumbnailsAsync(CancellationToken cancellationToken)
	{
		try
		{
			// Leaves two cores free but always allows at least one worker: 8 cores give 6 workers,
			// and 2 cores give 1.
			var poptions = new ParallelOptions
			{
				MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2),
				CancellationToken = cancellationToken
			};

			// Process in parallel batches
			await Parallel.ForEachAsync(_allPhotosFileInfoList, poptions, async (photo, canToken) =>
 {
	 // Checks for cancellation before each file.
	 canToken.ThrowIfCancellationRequested();

	 // Runs synchronously on the worker. A null result or cancellation means nothing is assigned.
	 var thumbnail = GenerateThumbnailForPhoto(photo.FullName);
	 if (thumbnail == null || canToken.IsCancellationRequested)
		 return;

	 // A file cleared from the lookup, for example by a folder switch, is skipped.
	 if (_photoLookup.TryGetValue(photo.FullName, out var printPhoto))
	 {
		 // The bitmap is assigned through OnUi, because the bound property is observed by the
		 // view.
		 OnUi(() =>
		 {
			 printPhoto.ThumbnailPhotoSource = thumbnail;
		 });
	 }
 });
		}
		catch (OperationCanceledException)
		{
			// User switched folders, that's fine
		}
	}

	/// <summary>
	/// PDFs get a first-page preview or placeholder. Images try the system thumbnail service, then
	/// a 256-pixel Skia thumbnail. Exceptions are logged and the method returns null.
	/// </summary>
	private Bitmap GenerateThumbnailForPhoto(string filePath)
	{
		try
		{
			if (PdfPreviewHelper.IsPdf(filePath))
			{
				return PdfPreviewHelper.CreateFirstPagePreviewOrPlaceholder(filePath, maxDimension: PdfPreviewHelper.ThumbnailMaxDimension);
			}

			var thumb = _thumbnailService?.GetThumbnail(filePath);
			if (thumb != null)
				return thumb;

			return _skiaSharpConverter.CreateThumbnailImageSourceFromFile(filePath, imageSize: 256);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, $"Error generating thumbnail for {filePath}");
		}

		return null;
	}

	#endregion
}

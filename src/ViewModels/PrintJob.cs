/*
 * Two view models used when building print jobs. PrintPackageViewModel copies a package's enabled
 * flag and name from its config and, when its add command runs, raises an event that carries
 * itself. PrintJob holds a thumbnail, a preview built on first read from the file path, the file
 * name and path, and a list of package lines, and it disposes both bitmaps.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Helpers;

namespace DalveTro.ViewModels
{
    public partial class PrintPackageViewModel : ViewModelBase
    {
        [ObservableProperty] private bool isEnabled;
        [ObservableProperty] private string index;
        [ObservableProperty] private string packageName;
        public PrintPagePackageConfigViewModel Config { get; set; } = new PrintPagePackageConfigViewModel();
        public PrintPackageViewModel() { }
        /// <summary>
        /// The enabled flag and name are copied from the config once, here; later changes to the
        /// config are not reflected in these properties.
        /// </summary>
        public PrintPackageViewModel(string index, PrintPagePackageConfigViewModel config)
        {
            this.Index = index;
            this.IsEnabled = config.IsEnabled;
            this.PackageName = config.PackageName;
            this.Config = config;
        }
        public event EventHandler<AddedToPrintJobEventArgs> AddedToPrintJob;
        [RelayCommand]
        private void AddToPrintJob() => AddedToPrintJob?.Invoke(this, new AddedToPrintJobEventArgs(this));
    }
    public partial class PrintJob : ViewModelBase, IDisposable
    { 
        [ObservableProperty]
        private Bitmap thumbnailPhotoSource;
        private Bitmap _previewPhotoSource;
        public Bitmap PreviewPhotoSource
        {
            get
            {
                // The preview is built on first read only. If the helper returns null, the next
                // read tries again. Once it is built, the same bitmap is returned even if FilePath
                // changes later.
                if (_previewPhotoSource is null && !string.IsNullOrEmpty(FilePath))
                    _previewPhotoSource = PdfPreviewHelper.CreateHoverPreview(FilePath);
                return _previewPhotoSource;
            }
        }
        [ObservableProperty]
        private string fileName;
        [ObservableProperty]
        private string filePath;
        public ObservableCollection<PackageQuantityInfo> PackageLines { get; } = new ObservableCollection<PackageQuantityInfo>();
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                // The generated property's backing field is disposed directly. A preview that was
                // never read is still null and is skipped.
                this.thumbnailPhotoSource?.Dispose();
                this._previewPhotoSource?.Dispose();
            }
        }
    }
}

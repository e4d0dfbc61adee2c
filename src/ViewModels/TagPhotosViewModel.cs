/*
 * Loads thumbnails for a team's photos and tracks which ones are selected, then asks the view to
 * close when the user submits or cancels. LoadImages runs over the photo paths in parallel. For
 * each path it reuses a cached TagPhoto or builds a new one with a thumbnail, and marks it if the
 * path is in the preselected list. It hands each photo to a Progress callback that fills both
 * collections. Every change to the selection re-checks whether Submit may run, which needs exactly
 * two selected photos. IsCanceled tells whoever handles CloseRequested which button closed the
 * view.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Models;
using Serilog;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;

namespace DalveTro.ViewModels
{
    public partial class TagPhotosViewModel : ViewModelBase
    {
        private readonly DalveTro.Interfaces.IMessageBoxService _messageBoxService;
        private readonly SkiaSharpConverter _skiaSharpConverter;
        private readonly IMessenger _messenger;
        private readonly IList<string> _photos;
        private readonly IList<string> _selectedPhotos;
        private readonly ISystemThumbnailService? _thumbnailService;

        public event Action? CloseRequested;

        [ObservableProperty]
        private string teamName;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private bool isCanceled;

        [ObservableProperty]
        private ObservableCollection<TagPhoto> photoCollection = [];

        [ObservableProperty]
        private ObservableCollection<TagPhoto> selectedPhotoCollection = [];

        public TagPhotosViewModel(
            string teamName,
            IList<string> selectedPhotos,
            IList<string> photos,
            SkiaSharpConverter skiaSharpConverter,
            IMessageBoxService messageBoxService,
            IMessenger messenger,
            ISystemThumbnailService? systemThumbnailService)
        {
            _photos = photos;
            _selectedPhotos = selectedPhotos;
            _skiaSharpConverter = skiaSharpConverter;
            _thumbnailService = systemThumbnailService;
            _messageBoxService = messageBoxService;
            _messenger = messenger;
            TeamName = teamName;
            IsCanceled = false;

            // Submit's enabled state depends on the selection count, so every add or remove must
            // re-query CanExecute.
            SelectedPhotoCollection.CollectionChanged += (s, e) =>
            {
                OnUi(() => SubmitCommand.NotifyCanExecuteChanged());
            };
        }

        public bool CanSubmitPhotos
        {
            // One or three selected photos give false; only exactly two give true.
            get => SelectedPhotoCollection.Count == 2;
        }

        /// <summary>
        /// Guards reads of the selected path list made from the parallel workers.
        /// </summary>
        private readonly object syncRoot = new();

        [ObservableProperty]
        private string progressStatus;

        [RelayCommand(IncludeCancelCommand = true)]
        public async Task LoadImages(CancellationToken cancellationToken = default)
        {
            // A call made while a load is running returns at once instead of starting a second
            // load.
            if (IsLoading) return;

            try
            {
                IsLoading = true;
                ProgressStatus = null;
                // A new load (the view loads again each time it is attached) starts from empty
                // lists, so the photos and the selection are not added twice.
                PhotoCollection.Clear();
                SelectedPhotoCollection.Clear();

                var total = _photos.Count;

                // Progress runs this callback on the context captured when it is built, not on a
                // worker thread. Photos therefore arrive in completion order, which can differ
                // from the order of _photos.
                IProgress<(TagPhoto Photo, int Index)> progressReporter = new Progress<(TagPhoto Photo, int Index)>(tuple =>
                {
                    var (photo, index) = tuple;

                    PhotoCollection.Add(photo);
                    if (photo.IsSelected)
                        SelectedPhotoCollection.Add(photo);

                    ProgressStatus = $"Loading Photo {index} of {total}";
                });

                // With 8 processors this allows 6 workers, and 1 or 2 processors still allow 1.
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2),
                    CancellationToken = cancellationToken
                };

                var currentFileIndex = 0;

                await Parallel.ForEachAsync(_photos, parallelOptions, async (photo, ct) =>
                {
                    var tagPhoto = TagPhotoCache.Get(photo);

                    if (tagPhoto == null)
                    {
                        tagPhoto = new TagPhoto
                        {
                            PhotoPath = photo,
                            PhotoName = Path.GetFileName(photo),
                            IsSelected = false
                        };

                        Bitmap? thumb = null;

                        if (_thumbnailService != null)
                            thumb = _thumbnailService.GetThumbnail(photo);

                        // The SkiaSharp thumbnail at size 256 is used when there is no thumbnail
                        // service or the service returns null.
                        thumb ??= _skiaSharpConverter.CreateThumbnailImageSourceFromFile(photo, 256);

                        tagPhoto.ThumbnailPhotoSource = thumb;

                        // The new entry stays in the cache for five minutes, so reloading within
                        // that time skips thumbnail creation.
                        TagPhotoCache.AddOrUpdate(photo, tagPhoto, TimeSpan.FromMinutes(5));
                    }
                    else
                    {
                        // A cached entry still carries the selection from an earlier load, so it
                        // is cleared before the selected list is checked again.
                        tagPhoto.IsSelected = false;
                    }

                    lock (syncRoot)
                    {
                        if (_selectedPhotos.Contains(photo))
                            tagPhoto.IsSelected = true;
                    }

                    // Interlocked gives each photo a distinct count starting at 1, so with 10
                    // photos the counts run from 1 to 10.
                    var index = Interlocked.Increment(ref currentFileIndex);
                    progressReporter.Report((tagPhoto, index));

                    await Task.Yield();
                });

                IsLoading = false;
            }
            catch (TaskCanceledException cancelEx)
            {
                // A canceled load is only logged and shows no error box to the user.
                Log.Error(cancelEx, "loading photos canceled");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading photos");
                await _messageBoxService.ShowError("Error", "Error loading photos");
            }
            finally
            {
                // Runs after success, error or cancel alike, so a later LoadImages call is not
                // blocked by the guard at the top.
                IsLoading = false;
                ProgressStatus = null;
            }
        }

        [RelayCommand(CanExecute = nameof(CanSubmitPhotos))]
        private void Submit()
        {
            // Clearing the flag means a handler that reads IsCanceled after CloseRequested sees
            // that the selection was confirmed.
            IsCanceled = false;
            CloseRequested?.Invoke();
        }

        [RelayCommand]
        private void Cancel()
        {
            IsCanceled = true;
            CloseRequested?.Invoke();
        }
    }
}

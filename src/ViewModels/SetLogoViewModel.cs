/*
 * Loads and saves the two images a user picks for borders, a logo and a print mark, kept as
 * logo.png and printmark.png in one fixed folder. LoadLogos reads any saved files into the
 * observable Logo and PrintMark bitmaps, asking again while the folder is missing. SetLogo and
 * SetPrintMark show a chosen file at once and then copy it into the folder, so later LoadLogos
 * calls pick it up. All failures are logged and shown in an error box rather than thrown to the
 * caller.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;

namespace DalveTro.ViewModels
{
    public partial class SetLogoViewModel : ViewModelBase
    {
        private readonly ISettingsService _settingsService;
        private readonly IMessageBoxService _messageBoxService;

        [ObservableProperty]
        private Bitmap logo;

        [ObservableProperty]
        private Bitmap printMark;

        /// <summary>
        /// Both loading and saving combine this folder with the fixed names logo.png and
        /// printmark.png.
        /// </summary>
        string logoDirPath = @"X:\Templates\Borders\Logos";

        public SetLogoViewModel(ISettingsService settingsService, IMessageBoxService messageBoxService)
        {
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
        }

        public async Task LoadLogos()
        {
            try
            {
                bool messageboxresult = false;
                
                do
                {
                    if (Directory.Exists(logoDirPath))
                    {
                        // Reset so that finding the folder ends the loop after this pass.
                        messageboxresult = false;
                        var savedLogoPath = Path.Combine(logoDirPath, "logo.png");
                        // A missing file leaves the current bitmap as it was, which may be null.
                        if (File.Exists(savedLogoPath))
                        {
                            Logo = new Bitmap(savedLogoPath);
                        }

                        var savedMarkPath = Path.Combine(logoDirPath, "printmark.png");
                        if (File.Exists(savedMarkPath))
                        {
                            PrintMark = new Bitmap(savedMarkPath);
                        }
                    }
                    else
                    {
                        // A true result repeats the folder check; false leaves the loop with both
                        // bitmaps unchanged.
                        messageboxresult = await _messageBoxService.ShowConfirm("Logo Drive Not Available", "Darkroom Software is not running. Please start Darkroom Software and try again", "Retry", "Continue");
                    }
                   

                } while (messageboxresult);

                
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable image, ends the retry loop and is reported
                // here.
                Log.Error(ex,"Error in LoadLogos. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error in loading logos.");
            }
        }

        public async Task SetLogo(string sourcelogoFile)
        {
            try
            {
                if (sourcelogoFile != null && File.Exists(sourcelogoFile))
                {
                    // The bitmap is set before copying, so a failed copy leaves the shown logo
                    // differing from the saved file.
                    Logo = new Bitmap(sourcelogoFile);

                    var targetlogoFile = Path.Combine(logoDirPath, "logo.png");
                    // Overwrite replaces any earlier logo; a missing folder makes the copy throw
                    // into the catch below.
                    File.Copy(sourcelogoFile, targetlogoFile, overwrite: true);

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex,"Error in SetLogo. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error in saving logo.");            }
        }

        public async Task SetPrintMark(string sourceMarkFile)
        {
            try
            {
                if (sourceMarkFile != null && File.Exists(sourceMarkFile))
                {
                    // As in SetLogo, the display updates before the copy that may fail.
                    PrintMark = new Bitmap(sourceMarkFile);

                    var targetMarkFile = Path.Combine(logoDirPath, "printmark.png");
                    File.Copy(sourceMarkFile, targetMarkFile, overwrite: true);

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex,"Error in SetPrintMark. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error encountered while saving printmark.");
            }
        }



    }
}

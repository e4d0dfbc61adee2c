/*
 * Opens a photo in whatever application the shell associates with its file type, through the open
 * verb, and returns the result that Process.Start reports.
 */
using System.Diagnostics;
using DalveTro.Interfaces;

namespace DalveTro;

public class WinPhotoPreviewService : IPhotoPreviewService
{
    public bool OpenPreview(string photoFilePath)
    {
        var proc = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = photoFilePath,
                UseShellExecute = true,
                CreateNoWindow = true,
                Verb = "open"
            }
        };

        return proc.Start();
    }
}

/*
 * Opens a photo in the Preview app by starting the `open -a Preview <path>` command directly,
 * without a shell; returns true once a process object is obtained, without waiting for the photo
 * to appear.
 */
using System.Diagnostics;
using DalveTro.Interfaces;

namespace DalveTro.Platforms.MacOS;

public class MacPhotoPreviewService : IPhotoPreviewService
{
    public bool OpenPreview(string photoFilePath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "open",
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-a");
        psi.ArgumentList.Add("Preview");
        psi.ArgumentList.Add(photoFilePath);

        return Process.Start(psi) != null;
    }
}

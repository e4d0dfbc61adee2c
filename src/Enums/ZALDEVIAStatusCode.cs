namespace DalveTro.Enums;

/// <summary>
/// The event statuses the uploader posts to the GF web API (cast to int). The values sit on the
/// scale of <see cref="Models.Event.ZALDEVIAStatusCode"/>, which the server's status texts map to:
/// uploading -3, queued -2, ingesting -1, (unknown 0), lowres uploaded 1, highres uploaded 2,
/// reingesting 3, requeued 4, reuploading 5. On that scale zero and below mean "not ready" and
/// above zero means "photos online", which is how the uploader reads it: an event at zero or below
/// is set to Creating when a low-res upload starts, and one above zero is kept Available.
/// </summary>
public enum ZALDEVIAStatusCode
{
    /// <summary>"uploading": photos of the event are being uploaded for the first time.</summary>
    Creating = -3,

    /// <summary>"ingesting": the low-res photos are in, the HiRes ones are not yet; the server
    /// still has to merge the two. Below zero, so a later low-res upload sets Creating again.</summary>
    MergingImages = -1,

    /// <summary>"highres uploaded": low-res and HiRes photos are both in; the event is complete.</summary>
    Available = 2,
}

/*
 * Online is the zero value, so a default result is Online.
 */
namespace DalveTro.Helpers;

public enum InternetProbeResult
{
    Online,
    CaptivePortalOrIntercepted,
    OfflineOrBlocked
}

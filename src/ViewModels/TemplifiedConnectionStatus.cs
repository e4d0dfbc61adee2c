/*
 * Six Templified connection states: disabled, untested, checking, ready, not ready, failed.
 */
namespace DalveTro.ViewModels
{
    public enum TemplifiedConnectionStatus
    {
        Disabled,
        Untested,
        Checking,
        Ready,
        NotReady,
        Failed
    }
}

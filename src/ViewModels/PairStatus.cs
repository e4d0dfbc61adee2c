/*
 * Pairing states with fixed values 0 to 2: disconnected, server only, web peer connected.
 */
namespace DalveTro.ViewModels
{
    public enum PairStatus
    {
        Disconnected = 0,
        ServerOnly = 1,
        WebPeerConnected = 2
    }
}

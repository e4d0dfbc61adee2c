/*
 * Classifies an SMB connection outcome: none, no route to host, or user cancelled.
 */
using System.Net.NetworkInformation;

namespace DalveTro.Rclone
{
    public enum SmbConnectionFailureKind
    {
        None,
        NoRouteToHost,
        UserCancelled
    }
}

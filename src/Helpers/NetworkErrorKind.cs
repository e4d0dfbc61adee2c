/*
 * None is the zero value, so a default NetworkErrorKind is None.
 */
namespace DalveTro.Helpers;

public enum NetworkErrorKind
{
    None,
    DnsFailure,
    NoNetwork,
    EndpointUnreachable,
    ConnectionDropped,
    Timeout,
    OtherNetwork
}

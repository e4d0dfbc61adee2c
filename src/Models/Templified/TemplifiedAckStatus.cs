/*
 * Success or failure result of a Templified acknowledgement.
 */
namespace DalveTro.Models.Templified
{
    public enum TemplifiedAckStatus
    {
        Success,
        Failed

    }
}

/*
 * Three control commands or states: start, stop and resume.
 */
namespace DalveTro.Models
{
    public enum ControlStatus
    {
        Start,
        Stop,
        Resume
    }
}

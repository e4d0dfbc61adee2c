/*
 * Two job kinds: processing a photo and saving player data.
 */
namespace DalveTro.Models
{
    public enum JobType
    {
        ProcessPhoto,
        SavePlayerData
    }
}

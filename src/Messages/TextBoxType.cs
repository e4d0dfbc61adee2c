/*
 * Names three text box kinds: photographer, event code and ingestor initial.
 */
namespace DalveTro.Messages
{
    public enum TextBoxType
    {
        Photographer,
        Eventcode,
        IngestorInitial
    }
}

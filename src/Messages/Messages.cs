using DalveTro.Models;

namespace DalveTro.Messages
{
    /// <summary>Sent by the welcome page once the API key is accepted and the tenant is set in Global.</summary>
    public sealed class LoginSuccessMessage;

    public sealed class LogoutMessage;

    /// <summary>Sent when the signed-in partner's data (and so the allowed pages) has changed.</summary>
    public sealed class PartnerDataUpdatedMessage;

    public sealed record UploadModuleMessage(UploadModuleStatus Status);

    public sealed record AutoPrintServiceStatusMessage(bool IsRunning);

    public sealed record MainEventsUpdatedMessage(List<MainEvents> MainEvents);

    public sealed record GoogleAuthBrowserStatusMessage(string Message, bool Success);

    public sealed record TextBoxFocusMessage(TextBoxType TextBoxType);
}

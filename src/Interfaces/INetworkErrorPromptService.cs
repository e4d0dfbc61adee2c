namespace DalveTro.Interfaces;

public interface INetworkErrorPromptService
{
    /// <summary>Explains a network failure to the user; false when the error is not a network one.</summary>
    Task<bool> TryShowPromptAsync(Exception ex, CancellationToken cancellationToken = default);
}

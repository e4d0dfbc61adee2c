namespace DalveTro.Exceptions;

/// <summary>The webhook settings are unusable (no or a malformed URL); Message is shown to the user.</summary>
public class WebhookConfigurationException(string message) : Exception(message);

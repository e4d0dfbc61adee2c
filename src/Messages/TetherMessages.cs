namespace DalveTro.Messages;

/// <summary>Sent when the Google sign-in is gained or lost.</summary>
public sealed record GoogleAuthStateChangedMessage(bool IsSignedIn);

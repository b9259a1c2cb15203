namespace Stingray.UserManagement.Sso.Client;

public sealed record SessionSettings(string Authority, string ClientId)
{
    /// <summary>
    /// Every stored key starts with this prefix, except the token's key when TokenKey is set.
    /// </summary>
    public string StoragePrefix { get; init; } = "stingray";
    public string? TokenKey { get; init; }
    public string? ApiRoot { get; init; }
    /// <summary>The sign-in return address.</summary>
    public string CallbackPath { get; init; } = "authentication/login-callback";
    /// <summary>Where the user is sent to retry sign-in when it cannot be started automatically.</summary>
    public string LoginPath { get; init; } = "Login";
}

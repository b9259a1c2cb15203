namespace Stingray.UserManagement.Sso.Client;

/// <summary>
/// The server-run half of <see cref="UserManagementSession"/>, for a client that keeps its tokens and
/// its session on the server rather than in the browser.
/// </summary>
public interface IServerSession
{
    /// <summary>The current access token, as held by the server.</summary>
    ValueTask<string?> GetAccessTokenAsync();

    /// <summary>Whole-page sign-in through the server.</summary>
    string SignInPath(string returnUrl, bool switchAccount);

    /// <summary>Whole-page sign-out through the server.</summary>
    string SignOutPath { get; }

    /// <summary>A file download through the server, which holds the tokens.</summary>
    string DownloadPath(string apiPathAndQuery);
}

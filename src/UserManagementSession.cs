using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Stingray.UserManagement.Sso.Client;

public abstract partial class UserManagementSession
{
    private readonly BrowserSsoClient sso;
    private readonly IJSRuntime js;
    private readonly NavigationManager navigation;
    internal const string ModulePath = "./_content/Stingray.UserManagement.Sso.Client/v1/browserSso.js?v=1.4.0";
    private readonly IServerSession? server;

    protected UserManagementSession(BrowserSsoClient sso, IJSRuntime js, NavigationManager navigation, IServerSession? server = null)
    {
        this.sso = sso;
        this.js = js;
        this.navigation = navigation;
        this.server = server;
    }

    protected abstract SessionSettings Settings { get; }
    protected abstract Task<bool> LoadProfileAsync(string accessToken);
    protected virtual Task<bool> HasProfileAsync() => Task.FromResult(true);
    /// <summary>Every localStorage key the profile the session loaded lives under, so sign-out removes it.</summary>
    protected virtual IEnumerable<string> ProfileKeys => [];

    /// <summary>True for a server-run session, which keeps its tokens on the server. The adapter then signs in and
    /// out by navigating the whole page through the server, and never holds a token of its own.</summary>
    public bool ServerSession => server is not null;
    private string Prefix => Settings.StoragePrefix;
    /// <summary>
    /// The marker ties the stored session to this authority and client, and
    /// MatchesConfigurationAsync compares it exactly.
    /// </summary>
    private string MarkerKey => Prefix + ".centralSession";
    private string GenerationKey => Prefix + ".sessionGeneration";
    private string SubjectKey => Prefix + ".sessionSubject";
    private string SignInAttemptKey => Prefix + ".signInAttempt";
    private string ReturnUrlKey => Prefix + ".returnUrl";
    private string SignedOutKey => Prefix + ".signedOut";
    private string PageContinuedKey => Prefix + ".signInPageContinued";
    private string TokenKey => Settings.TokenKey ?? Prefix + ".token";
    private string MarkerValue => Settings.Authority.TrimEnd('/') + "|" + Settings.ClientId;
    /// <summary>
    /// A new instance is built on each read, so it always reflects the current Settings.
    /// </summary>
    private BrowserSsoSettings Browser => new(Settings.Authority.TrimEnd('/'), Settings.ClientId)
    {
        SessionTokenKey = TokenKey,
        SessionGenerationKey = GenerationKey,
        SignInAttemptKey = SignInAttemptKey,
        ReturnUrlKey = ReturnUrlKey,
        CallbackPath = Settings.CallbackPath,
        LoginPath = Settings.LoginPath
    };

    protected ValueTask<string?> GetItemAsync(string key) => js.InvokeAsync<string?>("localStorage.getItem", key);
    protected ValueTask SetItemAsync(string key, string value) => js.InvokeVoidAsync("localStorage.setItem", key, value);

    protected async ValueTask RemoveItemsAsync(IEnumerable<string> keys)
    {
        foreach (var key in keys) await js.InvokeVoidAsync("localStorage.removeItem", key);
    }

    /// <summary>
    /// SignedOutKey, SignInAttemptKey and ReturnUrlKey are not removed here. Each caller handles
    /// those itself.
    /// </summary>
    private ValueTask ClearAsync() => RemoveItemsAsync([MarkerKey, GenerationKey, SubjectKey, TokenKey, .. ProfileKeys]);

    /// <summary>
    /// Whether the stored session belongs to this configuration: one tenant's stingray.* session
    /// must not pass another tenant as authenticated. The marker carries the full sign-in origin (authority
    /// and client), so it is compared exactly — StartsWith would let "t1" pass for "t1-archive".
    /// </summary>
    public async Task<bool> MatchesConfigurationAsync() => await GetItemAsync(MarkerKey) == MarkerValue;

    public ValueTask<string?> GetAccessTokenAsync() =>
        server is not null ? server.GetAccessTokenAsync() : sso.GetAccessTokenAsync(Browser);

    public async Task<bool> HasUnexpiredSessionAsync()
    {
        if (server is not null)
        {
            // Ask the server rather than read the token: the tokens live on the server.
            return await CheckSessionAsync() == SessionState.Ready;
        }
        // A session for another configuration, a missing or unreadable token, or a token without
        // exp all count as expired through MinValue.
        var expires = await MatchesConfigurationAsync() && TokenClaims.Read(await GetAccessTokenAsync())?.Expires is { } e ? e : DateTimeOffset.MinValue;
        return expires > DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The gate's check. A check that fails is Unavailable rather than SignedOut, so a passing fault never
    /// sends a working user back through sign-in. A server-run session asks the server for its token, since
    /// HasUnexpiredSessionAsync asks back here for one.
    /// </summary>
    public async Task<SessionState> CheckSessionAsync()
    {
        try
        {
            var token = server is null && !await HasUnexpiredSessionAsync() ? null : await GetAccessTokenAsync();
            if (token is null) return SessionState.SignedOut;
            return await HasProfileAsync() || await LoadProfileAsync(token) ? SessionState.Ready : SessionState.Denied;
        }
        catch (Exception ex) when (ex is HttpRequestException or JSException)
        {
            return SessionState.Unavailable;
        }
    }

    public Task<bool> TrySignInAsync(string returnUrl) => SignInAsync(returnUrl, false);

    /// <summary>
    /// Starts sign-in from the sign-in page, at most once per retry window, returning to
    /// <paramref name="returnUrl"/> afterwards.
    /// </summary>
    public Task<bool> ContinueSignInAsync(string? returnUrl = null)
    {
        var target = returnUrl ?? "/";
        // Reduce a full URL to its base-relative path, so only a local path goes on.
        if (Uri.TryCreate(target, UriKind.Absolute, out var abs) && target.Contains("://", StringComparison.Ordinal))
        {
            target = abs.AbsoluteUri.StartsWith(navigation.BaseUri, StringComparison.OrdinalIgnoreCase)
                ? "/" + navigation.ToBaseRelativePath(abs.AbsoluteUri)
                : "/"; // a return URL to another site is refused, exactly as LocalPath refuses one
        }
        return SignInAsync(target, true);
    }

    /// <summary>
    /// The order matters: an explicit sign-out wins over everything, then the shared retry window
    /// applies, then the sign-in page's own window. Only after these is a stamp written.
    /// </summary>
    private async Task<bool> SignInAsync(string returnUrl, bool fromSignInPage)
    {
        // A user who has chosen to sign out stays signed out, even if an access check arrives afterwards.
        if (await GetItemAsync(SignedOutKey) is not null) return false;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (RecentlyStarted(await GetItemAsync(SignInAttemptKey), now)) return false;
        var stamp = now.ToString(CultureInfo.InvariantCulture);
        if (fromSignInPage)
        {
            // One automatic continuation from the sign-in page per retry window, so it cannot loop.
            if (RecentlyStarted(await GetItemAsync(PageContinuedKey), now)) return false;
            // The page stamp is written only after both windows pass, so a refused attempt does
            // not extend the window.
            await SetItemAsync(PageContinuedKey, stamp);
        }
        // The stamp is set before the redirect starts, so a check that runs during the redirect
        // sees an attempt in progress and does not start a second one.
        await SetItemAsync(SignInAttemptKey, stamp);

        if (server is not null)
        {
            // The server runs the sign-in through a whole-page navigation.
            navigation.NavigateTo(server.SignInPath(returnUrl, false), forceLoad: true);
            return true;
        }

        // Only a local path is stored as the return address.
        await SetItemAsync(ReturnUrlKey, LocalPath(returnUrl));
        try
        {
            // False means sign in without asking the user to choose another account.
            await sso.StartAsync(Browser, false);
            return true;
        }
        catch (JSException)
        {
            // The browser could not start the sign-in redirect.
            return false;
        }
    }

    /// <summary>The stored continuation path, or "/" — cleared once read, so a stale one cannot apply later.</summary>
    public async Task<string> TakeReturnUrlAsync()
    {
        var stored = await GetItemAsync(ReturnUrlKey);
        // The key is removed before the path is returned, so even an invalid stored value is used
        // only once.
        await RemoveItemsAsync([ReturnUrlKey]);
        return LocalPath(stored);
    }

    // returnUrl is stored, then returned for client-side navigation, so refuse anything that is not a local
    // path: a full URL, a protocol-relative one, or a backslash form browsers also fold into one.
    private static string LocalPath(string? path) =>
        path is ['/', not ('/' or '\\'), ..] && !path.Contains("://", StringComparison.Ordinal) ? path : "/";

    /// <summary>
    /// <paramref name="switchAccount"/> asks for the next sign-in to let the user choose a different account.
    /// </summary>
    public async Task StartAsync(bool switchAccount = false)
    {
        // Clearing the signed-out marker lets an explicit start override an earlier sign-out,
        // which SignInAsync would otherwise refuse.
        await ClearAsync();
        await RemoveItemsAsync([SignedOutKey]);
        if (server is not null)
        {
            navigation.NavigateTo(server.SignInPath("/", switchAccount), forceLoad: true);
            return;
        }
        await sso.StartAsync(Browser, switchAccount);
    }

    public async Task<BrowserSignInDenial?> CompleteAsync()
    {
        // Any leftover session is cleared before completing, so a new sign-in never inherits the
        // previous one.
        await ClearAsync();
        try
        {
            return await sso.CompleteAsync(Browser, async identity => await AcceptAsync(identity.Token));
        }
        catch
        {
            await ClearAsync(); // a failed sign-in leaves no partial session behind
            throw;
        }
    }

    private async Task<bool> AcceptAsync(string token)
    {
        // When the profile fails to load, nothing is written and the callback returns false.
        if (!await LoadProfileAsync(token))
            return false;

        if (server is not null)
        {
            // The server holds the tokens; the adapter keeps only a fresh session generation stamp.
            await SetItemAsync(GenerationKey, Guid.NewGuid().ToString("N"));
        }
        else
        {
            // The browser session begins before the marker and the token are stored.
            await sso.BeginSessionAsync(Browser);
        }
        // Removing the attempt stamp lets a later sign-in start at once instead of waiting out the
        // 30-second window.
        await RemoveItemsAsync([SignInAttemptKey, SignedOutKey]);
        await SetItemAsync(MarkerKey, MarkerValue);
        if (server is null)
        {
            await SetItemAsync(TokenKey, token);
        }
        return true;
    }

    /// <summary>
    /// Starts this tab's expiry watch in the browser; a server-run session has none.
    /// </summary>
    public Task WatchExpiryAsync(long expiresAt) =>
        server is null ? sso.WatchExpiryAsync(Browser, expiresAt) : Task.CompletedTask;

    // How long a started sign-in blocks another attempt.
    private static readonly TimeSpan SignInRetryAfter = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A missing or unparseable stamp never blocks. A start at 100 blocks at 129 and allows at 130.
    /// </summary>
    private static bool RecentlyStarted(string? stamp, long now) =>
        long.TryParse(stamp, out var started) && now - started < SignInRetryAfter.TotalSeconds;

    /// <summary>
    /// Removes this tab's credential, then sends it to the organization's sign-out flow.
    /// Other tabs see the shared signed-out marker.
    /// </summary>
    public async Task EndAsync()
    {
        // The session is cleared before the shared signed-out marker is written and before
        // navigating away.
        await ClearAsync();
        await SetItemAsync(SignedOutKey, "1");
        if (server is not null)
        {
            // The server drops the session and the tokens with them.
            navigation.NavigateTo(server.SignOutPath, forceLoad: true);
            return;
        }
        await sso.EndAsync(Browser);
    }

    /// <summary>
    /// Downloads <paramref name="apiPathAndQuery"/> (a path under ApiRoot, with its query string) as a browser
    /// download, sending the current session token. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> DownloadFileAsync(string apiPathAndQuery, string fileName)
    {
        // The module reference is disposed once the download call returns.
        await using var module = await js.InvokeAsync<IJSObjectReference>("import", ModulePath);
        // A server-run session keeps its tokens on the server, so the download goes through the server too.
        return server is not null
            ? await module.InvokeAsync<string?>("download", server.DownloadPath(apiPathAndQuery), null, fileName)
            : await module.InvokeAsync<string?>("download", Settings.ApiRoot + apiPathAndQuery, await GetAccessTokenAsync(), fileName);
    }
}

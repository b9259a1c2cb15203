using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Stingray.UserManagement.Sso.Client;

/// <summary>Where the browser half keeps its state and where it sends the user; built by UserManagementSession.</summary>
public sealed record BrowserSsoSettings(string Authority, string ClientId)
{
    public required string SessionTokenKey { get; init; }
    public required string SessionGenerationKey { get; init; }
    /// <summary>The tab's sessionStorage key for the started sign-in's state and PKCE verifier.</summary>
    public required string SignInAttemptKey { get; init; }
    public required string ReturnUrlKey { get; init; }
    public required string CallbackPath { get; init; }
    public required string LoginPath { get; init; }
}

/// <summary>What the authority vouched for, handed to the completing callback before anything is stored.</summary>
public sealed record BrowserSignInIdentity(string Token);

/// <summary>Why a sign-in was refused; a completed sign-in has none.</summary>
public sealed record BrowserSignInDenial(string Reason);

/// <summary>
/// The browser half of single sign-on: the authorization-code flow with PKCE (S256) against the
/// organization's OpenID Connect authority. The verifier stays in the tab that started the sign-in,
/// so only that tab can complete it.
/// </summary>
public sealed class BrowserSsoClient
{
    private readonly IJSRuntime js;
    private readonly NavigationManager navigation;
    private readonly HttpClient http;

    public BrowserSsoClient(IJSRuntime js, NavigationManager navigation, HttpClient http)
    {
        this.js = js;
        this.navigation = navigation;
        this.http = http;
    }

    public ValueTask<string?> GetAccessTokenAsync(BrowserSsoSettings settings) =>
        js.InvokeAsync<string?>("localStorage.getItem", settings.SessionTokenKey);

    public async Task StartAsync(BrowserSsoSettings settings, bool switchAccount)
    {
        var authorize = await EndpointAsync(settings, "authorization_endpoint");
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // Kept before leaving, so a storage failure stops the sign-in here, as a JSException.
        await js.InvokeVoidAsync("sessionStorage.setItem", settings.SignInAttemptKey, state + " " + verifier);
        Leave(authorize, new()
        {
            ["response_type"] = "code",
            ["client_id"] = settings.ClientId,
            ["redirect_uri"] = RedirectUri(settings),
            ["scope"] = "openid",
            ["state"] = state,
            ["code_challenge"] = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))),
            ["code_challenge_method"] = "S256",
            ["prompt"] = switchAccount ? "select_account" : null
        });
    }

    /// <summary>
    /// The attempt is removed before anything else, so a callback address can be used only once.
    /// A refused code exchange throws HttpRequestException.
    /// </summary>
    public async Task<BrowserSignInDenial?> CompleteAsync(BrowserSsoSettings settings, Func<BrowserSignInIdentity, Task<bool>> accept)
    {
        var query = HttpUtility.ParseQueryString(new Uri(navigation.Uri).Query);
        var attempt = await js.InvokeAsync<string?>("sessionStorage.getItem", settings.SignInAttemptKey);
        await js.InvokeVoidAsync("sessionStorage.removeItem", settings.SignInAttemptKey);
        if (query["error"] is { } error)
            return new(query["error_description"] ?? error);
        if (attempt?.Split(' ') is not [var state, var verifier] || state != query["state"])
            return new("This sign-in was not started in this tab. Sign in again.");

        using var response = await http.PostAsync(await EndpointAsync(settings, "token_endpoint"), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = query["code"] ?? "",
            ["redirect_uri"] = RedirectUri(settings),
            ["client_id"] = settings.ClientId,
            ["code_verifier"] = verifier
        }));
        response.EnsureSuccessStatusCode();
        var tokens = await response.Content.ReadFromJsonAsync<JsonElement>();
        return await accept(new(tokens.GetProperty("access_token").GetString()!))
            ? null
            : new("This account does not have access.");
    }

    public Task BeginSessionAsync(BrowserSsoSettings settings) =>
        js.InvokeVoidAsync("localStorage.setItem", settings.SessionGenerationKey, Guid.NewGuid().ToString("N")).AsTask();

    /// <summary><paramref name="expiresAt"/> is the token's exp, in Unix seconds.</summary>
    public async Task WatchExpiryAsync(BrowserSsoSettings settings, long expiresAt)
    {
        await using var module = await js.InvokeAsync<IJSObjectReference>("import", UserManagementSession.ModulePath);
        await module.InvokeVoidAsync("watchExpiry", settings.LoginPath, expiresAt);
    }

    public async Task EndAsync(BrowserSsoSettings settings) =>
        Leave(await EndpointAsync(settings, "end_session_endpoint"), new()
        {
            ["client_id"] = settings.ClientId,
            ["post_logout_redirect_uri"] = navigation.BaseUri
        });

    private async Task<string> EndpointAsync(BrowserSsoSettings settings, string name) =>
        (await http.GetFromJsonAsync<JsonElement>(settings.Authority + "/.well-known/openid-configuration")).GetProperty(name).GetString()!;

    private string RedirectUri(BrowserSsoSettings settings) => navigation.ToAbsoluteUri(settings.CallbackPath).AbsoluteUri;

    /// <summary>The whole page goes, so the authority sees a top-level navigation and this tab's circuit ends.</summary>
    private void Leave(string endpoint, Dictionary<string, object?> query) =>
        navigation.NavigateTo(navigation.GetUriWithQueryParameters(endpoint, query), forceLoad: true);
}

/*
 * Fakes the browser's JS interop and the authority's HTTP endpoints in memory, then builds a bUnit
 * context that places a real BrowserSsoClient and a TestSession on top of them. Tests derive from
 * SessionTest, seed or read Browser.Local and Session, and set Authority.Token before a callback
 * completes. They inspect where the app went through LastPage and LastQuery. Only a server-run
 * context passes a TestServer to the session; otherwise the session gets null.
 */
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net.Http.Json;
using System.Text;
using System.Web;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Stingray.UserManagement.Sso.Client.Tests;

/// <summary>The browser at the JS interop boundary: localStorage and sessionStorage in memory, and the module's calls.</summary>
sealed class FakeBrowser : IJSRuntime, IJSObjectReference
{
    public readonly Dictionary<string, string> Local = [], Session = [];
    public readonly List<object?[]> ModuleCalls = [];
    public string? ModuleAnswer;
    public bool Broken;

    /// <summary>
    /// Routes calls by the identifier's last dotted segment. Storage calls act on Session when the
    /// identifier starts with "session", otherwise on Local. "import" returns this object as the
    /// module, and any other name is recorded and answered with ModuleAnswer.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
    {
        // Broken fails every call, module calls and import included, with the JSException the app
        // sees when storage is unavailable.
        if (Broken) throw new JSException("storage is unavailable");
        var store = identifier.StartsWith("session") ? Session : Local;
        // For storage calls the first argument is the key; a missing or non-string one becomes "",
        // so lookups still run.
        var key = args?[0] as string ?? "";
        object? result = null;
        switch (identifier.Split('.')[^1])
        {
            case "getItem": result = store.GetValueOrDefault(key); break;
            case "setItem": store[key] = (string)args![1]!; break;
            case "removeItem": store.Remove(key); break;
            case "import": result = this; break;
            // Each entry is the identifier followed by the call's arguments, the shape the session
            // tests compare against.
            default: ModuleCalls.Add([identifier, .. args!]); result = ModuleAnswer; break;
        }
        // The cast needs TValue to fit the result: a string for getItem and IJSObjectReference for
        // import. setItem and removeItem yield null.
        return ValueTask.FromResult((TValue)result!);
    }

    /// <summary>
    /// The cancellation token is ignored.
    /// </summary>
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
        InvokeAsync<TValue>(identifier, args);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>The authority at the HTTP boundary: its discovery document, and a token endpoint that keeps the exchange it was sent.</summary>
sealed class FakeAuthority : HttpMessageHandler
{
    public const string Root = "https://sso.test/t1";
    /// <summary>
    /// Holds the form fields of the last POST, so tests can read the code and verifier that
    /// CompleteAsync sent.
    /// </summary>
    public NameValueCollection? Exchange;
    /// <summary>
    /// Returned as access_token by the token endpoint; it stays null unless a test sets it.
    /// </summary>
    public string? Token;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Every GET gets the discovery document whatever its path, and every other request is
        // treated as the code exchange.
        if (request.Method == HttpMethod.Get)
            return new() { Content = JsonContent.Create(new { authorization_endpoint = Root + "/authorize", token_endpoint = Root + "/token", end_session_endpoint = Root + "/logout" }) };
        Exchange = HttpUtility.ParseQueryString(await request.Content!.ReadAsStringAsync(cancellationToken));
        return new() { Content = JsonContent.Create(new { access_token = Token }) };
    }
}

/// <summary>
/// Stands in for IServerSession with fixed paths. Token is what GetAccessTokenAsync returns, null
/// until a test sets it.
/// </summary>
sealed class TestServer : IServerSession
{
    public string? Token;
    public ValueTask<string?> GetAccessTokenAsync() => ValueTask.FromResult(Token);
    /// <summary>
    /// switchAccount is ignored and returnUrl is not escaped, so tests compare the path literally.
    /// </summary>
    public string SignInPath(string returnUrl, bool switchAccount) => $"server/signin?returnUrl={returnUrl}";
    public string SignOutPath => "server/signout";
    public string DownloadPath(string apiPathAndQuery) => "server/download/" + apiPathAndQuery;
}

/// <summary>An app's session: the profile answer is the test's to set.</summary>
sealed class TestSession(BrowserSsoClient sso, IJSRuntime js, NavigationManager navigation, IServerSession? server)
    : UserManagementSession(sso, js, navigation, server)
{
    /// <summary>
    /// Answers every LoadProfileAsync call. It grants access by default; tests swap it to deny,
    /// throw or wait.
    /// </summary>
    public Func<string, Task<bool>> Profile = _ => Task.FromResult(true);
    /// <summary>
    /// Reported by HasProfileAsync; setting it to true lets a check skip loading the profile.
    /// </summary>
    public bool HasProfile;
    /// <summary>
    /// The authority here ends in "/" while FakeAuthority.Root does not, yet the tests expect the
    /// stored central session to read Root + "|app", without that slash.
    /// </summary>
    protected override SessionSettings Settings { get; } = new(FakeAuthority.Root + "/", "app") { ApiRoot = "https://api.test/" };
    protected override Task<bool> LoadProfileAsync(string accessToken) => Profile(accessToken);
    protected override Task<bool> HasProfileAsync() => Task.FromResult(HasProfile);
    protected override IEnumerable<string> ProfileKeys => ["profile"];
}

/// <summary>The app as the README joins it, with the browser and the authority faked at their boundaries.</summary>
public abstract class SessionTest : BunitContext
{
    internal readonly FakeBrowser Browser = new();
    internal readonly FakeAuthority Authority = new();

    /// <summary>
    /// Null unless serverRun is set, so the session takes the browser flow by default and the
    /// server path only in ServerSessionTests.
    /// </summary>
    internal readonly TestServer? Server;

    protected SessionTest(bool serverRun = false)
    {
        Server = serverRun ? new() : null;
        Services.AddSingleton<IJSRuntime>(Browser);
        Services.AddSingleton(new HttpClient(Authority));
        Services.AddSingleton<BrowserSsoClient>();
        // Built by hand so it gets the same FakeBrowser and the optional Server. As a singleton,
        // every Session lookup within a test returns this one instance.
        Services.AddSingleton<UserManagementSession>(sp => new TestSession(
            sp.GetRequiredService<BrowserSsoClient>(), Browser, sp.GetRequiredService<NavigationManager>(), Server));
    }

    internal TestSession Session => (TestSession)Services.GetRequiredService<UserManagementSession>();
    internal BunitNavigationManager Navigation => Services.GetRequiredService<BunitNavigationManager>();
    /// <summary>
    /// The newest navigation, since the tests read the history's first entry as the latest. It
    /// throws when nothing has navigated yet.
    /// </summary>
    internal string LastPage => Navigation.History.First().Uri;
    internal NameValueCollection LastQuery => HttpUtility.ParseQueryString(new Uri(LastPage).Query);

    /// <summary>
    /// Base64url-encodes the payload between placeholder header and signature parts, so Jwt("{}")
    /// gives "h.e30.s".
    /// </summary>
    internal static string Jwt(string payload) => "h." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".s";

    /// <summary>A stored session for this configuration whose token expires in an hour.</summary>
    internal void SignedIn()
    {
        // Authority and client id joined by "|". This ties the stored token to this configuration,
        // as ASessionOfAnotherConfigurationCountsAsExpired relies on.
        Browser.Local["stingray.centralSession"] = FakeAuthority.Root + "|app";
        // The $$ raw string interpolates with {{…}}, so the JSON braces stay literal; exp is an
        // hour from now in Unix seconds.
        Browser.Local["stingray.token"] = Jwt($$"""{"sub":"ann","exp":{{DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()}}}""");
    }
}

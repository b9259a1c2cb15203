/*
 * Drives UserManagementSession's browser flow against the fakes. It covers the sign-in round trip
 * and its PKCE exchange, refused callbacks, sign-out, module calls, the thirty-second guard on
 * repeated sign-ins and the sign-in page's single continue. It also covers return URL checks and a
 * stored session from another configuration. ServerSessionTests runs the same session with a
 * TestServer and expects sign-in, the token and downloads to go through its paths instead.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Stingray.UserManagement.Sso.Client.Tests;

public class UserManagementSessionTests : SessionTest
{
    [Fact]
    public async Task SignInRoundTripStoresTheSessionAndReturnsToTheAskedPage()
    {
        Assert.True(await Session.TrySignInAsync("/reports?year=2026"));
        var authorize = LastQuery;
        Assert.StartsWith(FakeAuthority.Root + "/authorize?", LastPage);
        Assert.Equal(["code", "app", "http://localhost/authentication/login-callback", "openid", "S256", null],
            new[] { "response_type", "client_id", "redirect_uri", "scope", "code_challenge_method", "prompt" }.Select(k => authorize[k]));

        Authority.Token = Jwt("""{"sub":"ann","exp":4102444800}""");
        // The callback carries the state from the authorize request, so it matches the attempt
        // kept in the tab's sessionStorage.
        Navigation.NavigateTo($"authentication/login-callback?code=c1&state={authorize["state"]}");
        Assert.Null(await Session.CompleteAsync());

        var verifier = Authority.Exchange!["code_verifier"]!;
        // Hashing the verifier that reached the token endpoint must give the challenge sent to
        // authorize, which checks the S256 pair end to end.
        Assert.Equal(authorize["code_challenge"], Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
        Assert.Equal(("authorization_code", "c1"), (Authority.Exchange["grant_type"], Authority.Exchange["code"]));
        Assert.Equal(FakeAuthority.Root + "|app", Browser.Local["stingray.centralSession"]);
        Assert.Equal(Authority.Token, await Session.GetAccessTokenAsync());
        Assert.Contains("stingray.sessionGeneration", Browser.Local.Keys);
        Assert.True(await Session.HasUnexpiredSessionAsync());
        // The return URL is taken only once; a second take finds none and gives root.
        Assert.Equal("/reports?year=2026", await Session.TakeReturnUrlAsync());
        Assert.Equal("/", await Session.TakeReturnUrlAsync());
    }

    /// <summary>
    /// Three refusals: an authority error whose description becomes the reason, a state that does
    /// not match the tab's attempt, and a completed exchange whose profile check denies access.
    /// None of them leaves a token or an unexpired session.
    /// </summary>
    [Theory]
    [InlineData("error=access_denied&error_description=Blocked+by+policy", true, "Blocked by policy")]
    [InlineData("code=c1&state=forged", true, "not started in this tab")]
    [InlineData("code=c1&state={state}", false, "does not have access")]
    public async Task ARefusedSignInGivesADenialAndLeavesNoSession(string callback, bool profile, string reason)
    {
        await Session.TrySignInAsync("/");
        Authority.Token = Jwt("""{"sub":"ann","exp":4102444800}""");
        Session.Profile = _ => Task.FromResult(profile);
        // {state} is replaced with the real state just before navigating, since the state is
        // random for each sign-in.
        Navigation.NavigateTo("authentication/login-callback?" + callback.Replace("{state}", LastQuery["state"]));

        Assert.Contains(reason, (await Session.CompleteAsync())!.Reason);
        Assert.False(await Session.HasUnexpiredSessionAsync());
        Assert.Null(await Session.GetAccessTokenAsync());
    }

    [Fact]
    public async Task StartAsyncAsksForAccountChoiceEvenAfterSignOut()
    {
        Browser.Local["stingray.signedOut"] = "1";
        // signedOut blocks automatic sign-in but not an explicit StartAsync, which still reaches
        // the authority asking for select_account.
        await Session.StartAsync(true);
        Assert.Equal("select_account", LastQuery["prompt"]);
    }

    [Fact]
    public async Task EndAsyncClearsTheSessionAndNoLaterCheckSignsInAgain()
    {
        SignedIn();
        Browser.Local["profile"] = "{}";
        await Session.EndAsync();

        // EndAsync removes the token, the central session and the app's ProfileKeys entries,
        // leaving only the signedOut flag. That flag then makes both TrySignInAsync and
        // ContinueSignInAsync refuse.
        Assert.Equal(["stingray.signedOut"], Browser.Local.Keys);
        Assert.Equal(FakeAuthority.Root + "/logout?client_id=app&post_logout_redirect_uri=http%3A%2F%2Flocalhost%2F", LastPage);
        Assert.False(await Session.TrySignInAsync("/"));
        Assert.False(await Session.ContinueSignInAsync("/"));
    }

    [Fact]
    public async Task DownloadAndExpiryWatchCallTheModule()
    {
        SignedIn();
        // The download's answer is passed through as its failure message; null answers the expiry
        // watch.
        Browser.ModuleAnswer = "The download failed (404 Not Found).";
        Assert.Equal(Browser.ModuleAnswer, await Session.DownloadFileAsync("files/a.txt?v=2", "a.txt"));
        Browser.ModuleAnswer = null;
        await Session.WatchExpiryAsync(4102444800);

        // The download gets ApiRoot joined with the path, the stored bearer token and the file
        // name. watchExpiry gets the login path and exp in seconds as a long.
        Assert.Equal([["download", "https://api.test/files/a.txt?v=2", Browser.Local["stingray.token"], "a.txt"], ["watchExpiry", "Login", 4102444800L]],
            Browser.ModuleCalls);
    }

    [Theory]
    [InlineData(29, false)]
    [InlineData(30, true)]
    public async Task ASignInStartedWithinThirtySecondsBlocksAnother(int secondsAgo, bool starts)
    {
        // Holds the Unix seconds a sign-in started: 29 seconds ago still blocks a new one, while
        // 30 lets it start.
        Browser.Local["stingray.signInAttempt"] = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - secondsAgo).ToString();
        Assert.Equal(starts, await Session.TrySignInAsync("/"));
    }

    [Fact]
    public async Task TheSignInPageContinuesOncePerWindowWithOnlyALocalPath()
    {
        // An absolute URL on this host is cut to its path and query before being kept.
        Assert.True(await Session.ContinueSignInAsync("http://localhost/reports?year=2026"));
        Assert.Equal("/reports?year=2026", Browser.Local["stingray.returnUrl"]);

        // With the attempt cleared the thirty-second guard no longer applies, so the refusal comes
        // from signInPageContinued.
        Browser.Local.Remove("stingray.signInAttempt");
        Assert.False(await Session.ContinueSignInAsync("/"));

        // With both cleared, a URL on another host still continues but is kept as root.
        Browser.Local.Remove("stingray.signInAttempt");
        Browser.Local.Remove("stingray.signInPageContinued");
        Assert.True(await Session.ContinueSignInAsync("https://elsewhere.test/reports"));
        Assert.Equal("/", Browser.Local["stingray.returnUrl"]);
    }

    [Fact]
    public async Task AStoredReturnPathToAnotherHostComesBackAsRoot()
    {
        // A protocol-relative path and one starting "/\" can both lead a browser to another host,
        // so each comes back as root.
        Browser.Local["stingray.returnUrl"] = "//elsewhere.test";
        Assert.Equal("/", await Session.TakeReturnUrlAsync());
        Browser.Local["stingray.returnUrl"] = "/\\elsewhere.test";
        Assert.Equal("/", await Session.TakeReturnUrlAsync());
    }

    [Fact]
    public async Task ASessionOfAnotherConfigurationCountsAsExpired()
    {
        SignedIn();
        // The stored authority differs by a suffix, so the stored token no longer matches this
        // configuration and counts as expired.
        Browser.Local["stingray.centralSession"] = FakeAuthority.Root + "-archive|app";
        Assert.False(await Session.MatchesConfigurationAsync());
        Assert.False(await Session.HasUnexpiredSessionAsync());
    }
}

public class ServerSessionTests() : SessionTest(serverRun: true)
{
    [Fact]
    public async Task SignInSignOutAndDownloadGoThroughTheServer()
    {
        // Without a server token there is no session, and sign-in goes to the server's sign-in
        // path carrying the return URL.
        Assert.False(await Session.HasUnexpiredSessionAsync());
        Assert.True(await Session.TrySignInAsync("/reports"));
        Assert.Equal("server/signin?returnUrl=/reports", LastPage);
        // The session counts as unexpired once the server reports a token.
        Server!.Token = "server-held";
        Assert.True(await Session.HasUnexpiredSessionAsync());

        await Session.DownloadFileAsync("files/a.txt", "a.txt");
        // The download goes to the server's download path, with null in place of a bearer token.
        Assert.Equal(["download", "server/download/files/a.txt", null, "a.txt"], Browser.ModuleCalls.Single());

        await Session.EndAsync();
        // Sign-out goes through the server path, and the browser's signedOut flag is still set.
        Assert.Equal("server/signout", LastPage);
        Assert.Equal("1", Browser.Local["stingray.signedOut"]);
    }
}

/*
 * Renders UserManagementGate around a child paragraph and checks each state it shows. These are
 * the checking status while the profile loads, the content once ready, a sign-in redirect or the
 * login page when signed out, the access-required choices on denial, and Try again when the check
 * throws. Each test sets its outcome through SessionTest's fakes before rendering.
 */
using Bunit;

namespace Stingray.UserManagement.Sso.Client.Tests;

public class UserManagementGateTests : SessionTest
{
    /// <summary>
    /// CheckKey and Bypass are passed on every render, so rendering again with the same key shows
    /// whether the gate re-checks only when the key changes.
    /// </summary>
    private IRenderedComponent<UserManagementGate> RenderGate(object? checkKey = null, bool bypass = false) =>
        Render<UserManagementGate>(p => p.Add(g => g.CheckKey, checkKey).Add(g => g.Bypass, bypass).AddChildContent("<p>Reports</p>"));

    [Fact]
    public void TheContentShowsOnlyOnceTheSessionIsReady()
    {
        SignedIn();
        // The profile task stays pending until SetResult, which holds the gate in its checking
        // state while the markup is compared.
        var profile = new TaskCompletionSource<bool>();
        Session.Profile = _ => profile.Task;
        var gate = RenderGate();
        Assert.Equal("<p role=\"status\">Checking access…</p>", gate.Markup);

        profile.SetResult(true);
        gate.WaitForAssertion(() => Assert.Equal("<p>Reports</p>", gate.Markup));
    }

    [Fact]
    public void BypassShowsTheContentWithoutACheck()
    {
        Assert.Equal("<p>Reports</p>", RenderGate(bypass: true).Markup);
        // An empty history shows that bypass neither signs in nor redirects.
        Assert.Empty(Navigation.History);
    }

    [Fact]
    public void ASignedOutGateSignsInFromThisPageAndGoesToLoginWhenItCannot()
    {
        Navigation.NavigateTo("reports?year=2026");
        var gate = RenderGate();
        // With no stored session the gate starts sign-in at once, and the page it was on, query
        // included, is kept as the return URL.
        gate.WaitForAssertion(() => Assert.StartsWith(FakeAuthority.Root + "/authorize?", LastPage));
        Assert.Equal("/reports?year=2026", Browser.Local["stingray.returnUrl"]);
        Assert.Contains("Checking access…", gate.Markup);

        Navigation.NavigateTo("reports");
        // The signedOut flag stops automatic sign-in, so the gate goes to Login and replaces the
        // history entry.
        Browser.Local["stingray.signedOut"] = "1";
        RenderGate();
        Assert.Equal(("Login", true), (LastPage, Navigation.History.First().Options.ReplaceHistoryEntry));
    }

    [Fact]
    public void ADeniedAccountCanSwitchAccountOrSignOut()
    {
        SignedIn();
        Session.Profile = _ => Task.FromResult(false);
        var gate = RenderGate();
        gate.WaitForAssertion(() => Assert.Contains("<h1>Access required</h1>", gate.Markup));

        // The first button asks the authority for select_account. The last one signs out through
        // the end-session endpoint and sets the signedOut flag.
        gate.Find("button:first-of-type").Click();
        gate.WaitForAssertion(() => Assert.Equal("select_account", LastQuery["prompt"]));
        gate.Find("button:last-of-type").Click();
        gate.WaitForAssertion(() => Assert.StartsWith(FakeAuthority.Root + "/logout?", LastPage));
        Assert.Equal("1", Browser.Local["stingray.signedOut"]);
    }

    [Fact]
    public void AFailedCheckOffersTryAgainWhichChecksAgain()
    {
        SignedIn();
        // Profile throws as soon as it is called, and Try again appears on the first render with
        // no wait.
        Session.Profile = _ => throw new HttpRequestException("profile service is down");
        var gate = RenderGate();
        Assert.Contains("Try again", gate.Markup);

        Session.Profile = _ => Task.FromResult(true);
        gate.Find("button").Click();
        gate.WaitForAssertion(() => Assert.Equal("<p>Reports</p>", gate.Markup));
    }

    [Fact]
    public void StorageThatFailsMakesTheCheckUnavailable()
    {
        // Every interop call throws, so reading storage fails and the gate offers Try again rather
        // than signing in.
        Browser.Broken = true;
        Assert.Contains("Try again", RenderGate().Markup);
    }

    [Fact]
    public void ANewCheckKeyChecksAgain()
    {
        SignedIn();
        var checks = 0;
        // Always grants access, since checks is positive after the increment, and counts how many
        // loads happen.
        Session.Profile = _ => Task.FromResult(++checks > 0);
        var gate = RenderGate(checkKey: 1);
        // The same key adds no check; key 2 adds one.
        gate.Render(p => p.Add(g => g.CheckKey, 1));
        Assert.Equal(1, checks);
        gate.Render(p => p.Add(g => g.CheckKey, 2));
        Assert.Equal(2, checks);

        // Once a stored profile is reported, a new key shows the content without loading the
        // profile again.
        Session.HasProfile = true;
        gate.Render(p => p.Add(g => g.CheckKey, 3));
        Assert.Equal((2, "<p>Reports</p>"), (checks, gate.Markup));
    }
}

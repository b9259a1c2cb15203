/*
 * A Blazor component that shows its child content only once the injected session reports Ready,
 * and otherwise shows a checking notice, a retry screen or an access-required screen, each of
 * which a parameter can replace. OnParametersSetAsync starts CheckAsync on the first parameter set
 * and again whenever CheckKey changes. CheckAsync clears the state and asks the session. It then
 * either stores the result and re-renders, or, for SignedOut, starts sign-in or navigates to
 * LoginPath without ever storing a state. Bypass skips both the check and the screens.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Stingray.UserManagement.Sso.Client;

public enum SessionState
{
    Ready,
    SignedOut,
    Denied,
    /// <summary>Could not be checked just now. Generally temporary — deliberately not shown as a sign-in
    /// prompt, which would invite the user to sign out of their own working session.</summary>
    Unavailable
}

public class UserManagementGate : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public bool Bypass { get; set; }
    [Parameter] public object? CheckKey { get; set; }
    [Parameter] public string LoginPath { get; set; } = "Login";
    [Parameter] public RenderFragment? Checking { get; set; }
    [Parameter] public RenderFragment<Func<Task>>? Unavailable { get; set; }
    [Parameter] public RenderFragment? Denied { get; set; }
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private UserManagementSession Session { get; set; } = null!;

    /// <summary>
    /// Null means no result is shown yet: it is set before each check and left null on SignedOut,
    /// so the checking notice stays up while the page navigates away.
    /// </summary>
    private SessionState? state;
    private object? checkedKey;
    private bool checkedOnce;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Bypass renders the child content whatever the state, including before any check.
        if (Bypass || state == SessionState.Ready)
        {
            builder.AddContent(0, ChildContent);
            return;
        }

        if (state is null)
        {
            if (Checking is not null)
                builder.AddContent(1, Checking);
            else
                builder.AddMarkupContent(2, "<p role=\"status\">Checking access…</p>");
            return;
        }

        if (state == SessionState.Unavailable)
        {
            if (Unavailable is not null)
            {
                // The fragment receives CheckAsync, so custom markup can offer its own retry.
                builder.AddContent(3, Unavailable(CheckAsync));
                return;
            }
            builder.OpenElement(4, "main");
            builder.AddMarkupContent(5, "<h1>Access check unavailable</h1>\n");
            builder.AddMarkupContent(6, "<p role=\"alert\">Your access could not be checked. Try again shortly.</p>\n");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
            builder.AddContent(10, "Try again");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        if (Denied is not null)
        {
            builder.AddContent(11, Denied);
            return;
        }
        // Any state reaching here is Denied, since Ready, null and Unavailable return above and
        // SignedOut is never stored.
        builder.OpenElement(12, "main");
        builder.AddMarkupContent(13, "<h1>Access required</h1>\n");
        builder.AddMarkupContent(14, "<p role=\"alert\">This account does not have access. Ask your administrator to enable access for this account.</p>\n");
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        // Starts a fresh sign-in that lets the user pick another account, after the session clears
        // its stored keys.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Session.StartAsync(true)));
        builder.AddContent(18, "Use a different account");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Session.EndAsync));
        builder.AddContent(23, "Sign out");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override Task OnParametersSetAsync()
    {
        // Re-checks only when CheckKey differs by Equals from the last checked key, so a CheckKey
        // that stays null never triggers a second check.
        if (Bypass || (checkedOnce && Equals(checkedKey, CheckKey))) return Task.CompletedTask;
        checkedOnce = true;
        checkedKey = CheckKey;
        return CheckAsync();
    }

    private async Task CheckAsync()
    {
        // The key is captured before the await, so a result for an earlier key can be recognised
        // and dropped below.
        var key = CheckKey;
        state = null;
        var session = await Session.CheckSessionAsync();
        if (!Equals(key, CheckKey)) return;                 // A newer page navigation has superseded this check.
        if (session == SessionState.SignedOut)
        {
            // Start sign-in with this page as the return address; when it cannot start, go to the sign-in page.
            if (!await Session.TrySignInAsync("/" + Navigation.ToBaseRelativePath(Navigation.Uri)))
                Navigation.NavigateTo(LoginPath, forceLoad: false, replace: true);
            return;
        }
        state = session;
        StateHasChanged();
    }
}

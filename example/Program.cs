using System.Text;
using Example;
using Microsoft.AspNetCore.Components;
using Stingray.UserManagement.Sso.Client;

var builder = WebApplication.CreateBuilder(args);
// Serves the library's wwwroot (and the framework's scripts) from the build output, in any environment.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new(sp.GetRequiredService<NavigationManager>().BaseUri) });
builder.Services.AddScoped<BrowserSsoClient>();
builder.Services.AddScoped<ExampleSession>();
// UserManagementSession resolves to the same scoped ExampleSession, so components that ask for
// either type share one instance per circuit.
builder.Services.AddScoped<UserManagementSession>(sp => sp.GetRequiredService<ExampleSession>());

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.MapAuthorityStub("/authority");

// The example's API, which trusts the subject of any readable, unexpired bearer token.
var enabledUsers = app.Configuration.GetSection("EnabledUsers").Get<string[]>() ?? [];
// Strips the "Bearer " prefix and reads the token's claims. A caller counts only when both subject
// and expiry are present and the expiry is still ahead; otherwise the result is null, which both
// endpoints answer with 401.
string? Caller(HttpRequest request) =>
    TokenClaims.Read(request.Headers.Authorization.ToString().Replace("Bearer ", "")) is { Subject: { } subject, Expires: { } expires }
    && expires > DateTimeOffset.UtcNow ? subject : null;
// An unknown caller gets 401. A valid caller who is not listed under EnabledUsers gets 403, which
// LoadProfileAsync turns into no access. Anyone else gets a JSON body holding only the subject.
app.MapGet("/api/profile", (HttpRequest request) => Caller(request) switch
{
    null => Results.Unauthorized(),
    var subject when !enabledUsers.Contains(subject) => Results.StatusCode(StatusCodes.Status403Forbidden),
    var subject => Results.Json(new { subject })
});
// Downloads need only a valid caller, not a listed one, and the body names the file, the subject
// and the time it was made.
app.MapGet("/api/files/{name}", (string name, HttpRequest request) => Caller(request) is { } subject
    ? Results.File(Encoding.UTF8.GetBytes($"{name} for {subject}, made {DateTimeOffset.UtcNow:u}\n"), "text/plain", name)
    : Results.Unauthorized());

app.Run();

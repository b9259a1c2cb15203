// A stand-in for the organization's sign-in service, an OpenID Connect authority, so the example can be tried
// on one machine. It asks only for a user name, with no password, and its access tokens are unsigned.
// It is compiled into the example; it is no part of the library.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace Example;

public static class AuthorityStub
{
    private sealed record Grant(string User, string ClientId, string RedirectUri, string Challenge);

    // Codes issued and not yet exchanged; each is taken once.
    private static readonly ConcurrentDictionary<string, Grant> Codes = new();

    public static void MapAuthorityStub(this WebApplication app, string path)
    {
        var authority = app.MapGroup(path).DisableAntiforgery();
        authority.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var root = $"{request.Scheme}://{request.Host}{path}";
            return Results.Json(new { issuer = root, authorization_endpoint = root + "/authorize", token_endpoint = root + "/token", end_session_endpoint = root + "/endsession" });
        });
        authority.MapGet("/authorize", (HttpRequest request) => Results.Content($"""
            <!DOCTYPE html><title>Sign in</title><h1>Organization sign-in (stand-in)</h1>
            <form method="post">{string.Concat(new[] { "client_id", "redirect_uri", "state", "code_challenge" }.Select(name =>
                $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(request.Query[name])}\">"))}
            <label>User name <input name="user" required autofocus></label> <button>Sign in</button></form>
            """, "text/html"));
        // No client or redirect URI is checked against a registration, unlike an OpenID Connect
        // authority, which refuses unregistered ones. The challenge is always treated as S256,
        // whatever method was asked for.
        authority.MapPost("/authorize", (IFormCollection form) =>
        {
            var code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
            Codes[code] = new(form["user"].ToString(), form["client_id"].ToString(), form["redirect_uri"].ToString(), form["code_challenge"].ToString());
            return Results.Redirect(QueryHelpers.AddQueryString(form["redirect_uri"].ToString(), new Dictionary<string, string?> { ["code"] = code, ["state"] = form["state"] }));
        });
        authority.MapPost("/token", (IFormCollection form, IConfiguration configuration) =>
        {
            var verifier = Encoding.ASCII.GetBytes(form["code_verifier"].ToString());
            if (form["grant_type"] != "authorization_code" || !Codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                || grant.Challenge != Base64Url.EncodeToString(SHA256.HashData(verifier)))
                return Results.Json(new { error = "invalid_grant" }, statusCode: StatusCodes.Status400BadRequest);
            var seconds = configuration.GetValue("TokenSeconds", 3600);
            var exp = DateTimeOffset.UtcNow.AddSeconds(seconds).ToUnixTimeSeconds();
            return Results.Json(new { access_token = $"{Part(new { alg = "none" })}.{Part(new { sub = grant.User, exp })}.", token_type = "Bearer", expires_in = seconds });
        });
        // Redirects to any post_logout_redirect_uri, whereas an OpenID Connect authority first
        // checks it against the client's registered URIs.
        authority.MapGet("/endsession", (string post_logout_redirect_uri) => Results.Redirect(post_logout_redirect_uri));
    }

    private static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
}

using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Stingray.UserManagement.Sso.Client;

namespace Example;

/// <summary>The example's session: settings from configuration, and the profile from the example's own API.</summary>
public sealed class ExampleSession : UserManagementSession
{
    private const string ProfileKey = "example.profile";
    private readonly HttpClient http;

    public ExampleSession(BrowserSsoClient sso, IJSRuntime js, NavigationManager navigation, HttpClient http, IConfiguration configuration)
        : base(sso, js, navigation)
    {
        this.http = http;
        Settings = new(configuration["Authority"]!, configuration["ClientId"]!) { ApiRoot = configuration["ApiRoot"] };
    }

    protected override SessionSettings Settings { get; }
    protected override IEnumerable<string> ProfileKeys => [ProfileKey];

    /// <summary>Who is signed in, from the stored profile; every check that finds one sets it.</summary>
    public string? Subject { get; private set; }

    /// <summary>403 means the account has no access; any other failure throws, so the gate offers "Try again".</summary>
    protected override async Task<bool> LoadProfileAsync(string accessToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Settings.ApiRoot + "profile");
        request.Headers.Authorization = new("Bearer", accessToken);
        using var response = await http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Forbidden) return false;
        var profile = await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        await SetItemAsync(ProfileKey, profile);
        return Remember(profile);
    }

    protected override async Task<bool> HasProfileAsync() => Remember(await GetItemAsync(ProfileKey));

    private bool Remember(string? profile)
    {
        Subject = profile is null ? null : JsonDocument.Parse(profile).RootElement.GetProperty("subject").GetString();
        return profile is not null;
    }
}

/*
 * Reads the subject and expiry from the middle segment of a three-part token without checking its
 * signature, and returns null when the token is not three parts or its payload does not decode as
 * base64 JSON.
 */
using System.Text;
using System.Text.Json;

namespace Stingray.UserManagement.Sso.Client;

public sealed record TokenClaims(string? Subject, DateTimeOffset? Expires)
{
    public static TokenClaims? Read(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
            return null;

        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads the segment to a multiple of four: a 10-character segment gets (4 - 2) % 4 = 2
            // '=' signs, and an 8-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var document = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            var root = document.RootElement;
            var subject = root.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
            var expires = root.TryGetProperty("exp", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var exp)
                ? DateTimeOffset.FromUnixTimeSeconds(exp)
                : (DateTimeOffset?)null;
            return new(string.IsNullOrEmpty(subject) ? null : subject, expires);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}

/*
 * Checks that TokenClaims.Read returns both claims, returns nulls inside a result for claims of
 * the wrong kind, and returns null for a two-part or non-base64url token.
 */
namespace Stingray.UserManagement.Sso.Client.Tests;

public class TokenClaimsTests
{
    [Fact]
    public void ReadGivesSubAndExpOrNullButNeverThrows()
    {
        // {"sub":"ann","exp":100} is 23 characters, so its base64url payload needs one "=" of padding.
        Assert.Equal(new TokenClaims("ann", DateTimeOffset.FromUnixTimeSeconds(100)), TokenClaims.Read(SessionTest.Jwt("""{"sub":"ann","exp":100}""")));
        // An empty sub and a non-numeric exp come back as null fields, not as a null result.
        Assert.Equal(new TokenClaims(null, null), TokenClaims.Read(SessionTest.Jwt("""{"sub":"","exp":"soon"}""")));
        Assert.Null(TokenClaims.Read("h.s"));
        Assert.Null(TokenClaims.Read("h.!!.s"));
    }
}

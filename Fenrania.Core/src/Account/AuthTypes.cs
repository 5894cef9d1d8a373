using System.Security.Cryptography;
using System.Text;

namespace Fenrania.Core.Account;

/// <summary>A signed-in session: the short-lived access JWT and the refresh token that renews it.</summary>
public sealed record Session(string AccessToken, string RefreshToken, DateTime AccessExpiresUtc);

/// <summary>Why a sign-in call failed.</summary>
public enum AuthErrorKind { Network }

/// <summary>Outcome of a sign-in call; <see cref="Session"/> is set exactly when it succeeded.</summary>
public sealed record AuthResult(bool Succeeded, Session? Session, AuthErrorKind? Error, string? Message)
{
    public static AuthResult Ok(Session session) => new(true, session, null, null);
    public static AuthResult Fail(AuthErrorKind kind, string message) => new(false, null, kind, message);
}

/// <summary>PKCE pair (RFC 7636): the secret verifier kept here and its S256 challenge sent to the provider.</summary>
public sealed record PkceCodes(string Verifier, string ChallengeS256)
{
    public static PkceCodes Create()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        return new(verifier, Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))));
    }

    static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

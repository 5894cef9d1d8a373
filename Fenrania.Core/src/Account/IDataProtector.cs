namespace Fenrania.Core.Account;

/// <summary>Protects secrets (tokens) at rest on this machine.</summary>
public interface IDataProtector
{
    string Protect(string plaintext);
    /// <summary>Null when the text can't be decrypted (other user, other key, tampered).</summary>
    string? Unprotect(string protectedText);
}

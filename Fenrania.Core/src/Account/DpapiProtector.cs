/*
 * Encrypts strings with Windows DPAPI under the current user and stores them as Base64; decryption
 * reverses both steps and returns null instead of throwing.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Fenrania.Core.Account;

/// <summary>Windows DPAPI, bound to the current user's profile, so no key file needs keeping.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : IDataProtector
{
    public string Protect(string plaintext) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), null, DataProtectionScope.CurrentUser));

    public string? Unprotect(string protectedText)
    {
        try
        {
            // Malformed Base64 or a failed decrypt both fall into the catch and yield null.
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch { return null; }
    }
}

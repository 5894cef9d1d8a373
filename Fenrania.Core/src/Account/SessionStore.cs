using System.Text.Json;
using Fenrania.Core.Json;
using Fenrania.Core.Storage;

namespace Fenrania.Core.Account;

/// <summary>
/// Local, protected token storage. Holds (a) the sign-in <b>refresh token</b> so the
/// client can mint fresh access JWTs, and (b) the last good license <b>JWT</b>, kept as the
/// offline "grace" copy.
/// </summary>
public sealed class SessionStore
{
    private sealed record Envelope(string? Refresh, string? Grace);

    private readonly string _dir;
    private readonly string _path;
    private readonly IDataProtector _protector;
    private readonly object _gate = new();

    public SessionStore(string dataDir, IDataProtector protector)
    {
        _dir = dataDir;
        _path = Path.Combine(dataDir, "account.dat");
        _protector = protector;
    }

    public void SaveRefreshToken(string refreshToken)
    {
        lock (_gate)
        {
            try
            {
                // Read-modify-write keeps the other token; without it, saving one would drop the
                // grace copy or the refresh token.
                var env = ReadEnvelope();
                Write(env with { Refresh = Encode(refreshToken) });
            }
            catch
            {
                // Best effort — losing it just means a fresh sign-in next launch.
            }
        }
    }

    public string? LoadRefreshToken()
    {
        lock (_gate)
        {
            // Not wrapped in try because ReadEnvelope and Decode already return empty values
            // instead of throwing.
            var env = ReadEnvelope();
            return env.Refresh is null ? null : Decode(env.Refresh);
        }
    }

    public void SaveGrace(string jwt)
    {
        lock (_gate)
        {
            try
            {
                var env = ReadEnvelope();
                Write(env with { Grace = Encode(jwt) });
            }
            catch
            {
                // Best effort.
            }
        }
    }

    public string? LoadGrace()
    {
        lock (_gate)
        {
            var env = ReadEnvelope();
            return env.Grace is null ? null : Decode(env.Grace);
        }
    }

    /// <summary>Encrypts and base64-wraps a secret.</summary>
    private string Encode(string plaintext)
    {
        // The protector output is base64 already; wrapping it again keeps the stored field an
        // opaque string that Decode reverses exactly.
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_protector.Protect(plaintext)));
    }

    /// <summary>Reverses <see cref="Encode"/>; any failure returns null so the caller just re-logs-in.</summary>
    private string? Decode(string stored)
    {
        try
        {
            string encrypted = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(stored));
            // Unprotect returns null on a bad key or tag, so a regenerated key looks like a
            // signed-out state.
            return _protector.Unprotect(encrypted);
        }
        catch
        {
            return null;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                // Deletes both tokens at once, including the offline grace copy.
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            catch
            {
                // Best effort.
            }
        }
    }

    // ---- envelope IO -------------------------------------------------------

    private Envelope ReadEnvelope()
    {
        try
        {
            if (!File.Exists(_path))
                return new Envelope(null, null);
            return JsonSerializer.Deserialize<Envelope>(File.ReadAllText(_path), JsonDefaults.Options)
                   ?? new Envelope(null, null);
        }
        catch
        {
            // A corrupt file reads as empty, and the next save rewrites it containing only the
            // token being saved.
            return new Envelope(null, null);
        }
    }

    private void Write(Envelope envelope)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            // Write failures are swallowed, so callers cannot tell whether a token was persisted.
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(envelope, JsonDefaults.Options));
        }
        catch
        {
            // Best effort — never fatal.
        }
    }
}

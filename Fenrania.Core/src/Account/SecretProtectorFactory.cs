/*
 * Picks DPAPI protection on Windows and the key-file AES protector elsewhere.
 */
namespace Fenrania.Core.Account;

public static class SecretProtectorFactory
{
    public static IDataProtector Create(string dataDir) =>
        OperatingSystem.IsWindows()
            ? new DpapiProtector()
            : new PortableSecretProtector(dataDir);
}

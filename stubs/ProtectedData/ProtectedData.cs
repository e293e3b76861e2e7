// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into builds
// made off Windows so LocalStore and KioskCredentialStore run there. It protects nothing: the bytes
// are copied as they are. Builds made on Windows reference the real package instead.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        return (byte[])userData.Clone();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        return (byte[])encryptedData.Clone();
    }
}

// Stand-in für Windows' DPAPI (System.Security.Cryptography.ProtectedData), nur im Linux-Testbau:
// dieselben zwei Aufrufe, die Daten werden mit dem Zusatzschlüssel (entropy) verschleiert und beim
// Lesen geprüft. Kein Schutz wie unter Windows – nur damit SecureStore hier läuft.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        [.. Key(optionalEntropy), .. Mask(userData, optionalEntropy)];

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = Key(optionalEntropy);
        if (encryptedData.Length < key.Length || !encryptedData.AsSpan(0, key.Length).SequenceEqual(key))
            throw new CryptographicException("Die Daten gehören nicht zu diesem Schlüssel.");
        return Mask(encryptedData[key.Length..], optionalEntropy);
    }

    private static byte[] Key(byte[]? entropy) => SHA256.HashData([.. Text.Encoding.UTF8.GetBytes(Environment.UserName), .. entropy ?? []]);

    private static byte[] Mask(byte[] data, byte[]? entropy)
    {
        var key = Key(entropy);
        return data.Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray();
    }
}

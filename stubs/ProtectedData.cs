// Stand-in DPAPI (System.Security.Cryptography.ProtectedData) dla testów poza Windows: szyfruje AES-GCM
// kluczem wyprowadzonym z losowego klucza użytkownika w jego katalogu, jego nazwy i entropii.
// Kasa na Windows używa prawdziwego pakietu.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[userData.Length];
        using var aes = new AesGcm(Key(optionalEntropy), tag.Length);
        aes.Encrypt(nonce, userData, cipher, tag);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>Rzuca CryptographicException, gdy dane są obce, uszkodzone albo entropia inna.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Dane nie są zaszyfrowane.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Decrypt(encryptedData[..12], encryptedData[28..], encryptedData[12..28], plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "protected-data.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
        }
        byte[] context = [.. Encoding.UTF8.GetBytes(Environment.UserName), .. entropy ?? []];
        return HMACSHA256.HashData(File.ReadAllBytes(path), context);
    }
}

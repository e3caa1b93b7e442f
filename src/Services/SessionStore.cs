using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalleNix.Services;

/// <summary>Trwale przechowuje refresh token (DPAPI) w %LOCALAPPDATA%\ZalleNix.</summary>
public static class SessionStore
{
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleNix");
    private static readonly string FilePath = Path.Combine(Dir, "session.bin");
    /// <summary>
    /// The entropy must match between Save and Load; changing it makes every stored session
    /// undecryptable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalleNix/session/v1");

    public static void Save(string refreshToken)
    {
        Directory.CreateDirectory(Dir);
        // CurrentUser scope means only the same Windows user can decrypt the file.
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(refreshToken), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, encrypted);
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // A file that cannot be decrypted, for example under another user, is deleted so later
            // loads start clean.
            Clear();
            return null;
        }
    }

    public static void Clear()
    {
        // A missing file is not an error for File.Delete; only IO failures are swallowed.
        try { File.Delete(FilePath); } catch (IOException) { }
    }
}

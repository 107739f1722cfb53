/*
 * Keeps one token in a file under the app data root, encrypted with DPAPI for the current Windows
 * user, so other accounts cannot decrypt it. Reads return null on any failure, and SetToken lets
 * errors propagate.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melrilia.Core.Configuration;

namespace Melrilia.Core.Services;

/// <summary>
/// Token persistence using DPAPI (CurrentUser scope) on Windows.
/// </summary>
public sealed class TokenStorage : ITokenStorage
{
    private readonly string _tokenFilePath;

    public TokenStorage(MelriliaConfig config)
    {
        var dataRoot = Configuration.AppFlavor.DataRoot;
        Directory.CreateDirectory(dataRoot);
        // The file name comes from config.TokenKeyName, so each key name has its own ".dat" file.
        _tokenFilePath = Path.Combine(dataRoot, config.TokenKeyName + ".dat");
    }

    /// <summary>
    /// Decrypts the file on every access, so an unreadable file reports false.
    /// </summary>
    public bool HasToken => GetToken() != null;

    public string? GetToken()
    {
        try
        {
            if (!File.Exists(_tokenFilePath))
            {
                return null;
            }

            var encrypted = File.ReadAllBytes(_tokenFilePath);
            // Fails for a corrupt file or one written by another user, and the catch turns that
            // failure into null.
            var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return null;
        }
    }

    public void SetToken(string token)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        var encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
        // Overwrites any existing token; write or encryption errors reach the caller.
        File.WriteAllBytes(_tokenFilePath, encrypted);
    }

    public void RemoveToken()
    {
        // Delete failures are swallowed, so the file may remain after this call.
        try
        {
            if (File.Exists(_tokenFilePath))
            {
                File.Delete(_tokenFilePath);
            }
        }
        catch
        {
        }
    }
}

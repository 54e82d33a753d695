// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData), which CredentialStore
// uses to encrypt the saved secrets for the Windows user. Off Windows there is no DPAPI: this
// encrypts for real (AES-256-CBC, then HMAC-SHA256 over the IV and the cipher text) under a random
// key that is made on first use and kept in the user's own profile folder, with the entropy bound
// into both keys. A wrong key, other entropy or a changed file throws CryptographicException.
// Written for .NET Framework 4.8 too, so no AesGcm.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
}

internal static class ProtectedData
{
    private const int IvSize = 16;
    private const int TagSize = 32;

    /// <summary>The user's key, kept in the profile folder: a second copy of the user is a second key.</summary>
    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-stand-in", "CurrentUser.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var (encryptionKey, macKey) = Keys(optionalEntropy);
        var iv = new byte[IvSize];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(iv);
        using var aes = Aes.Create();
        using var encryptor = aes.CreateEncryptor(encryptionKey, iv);
        var cipher = encryptor.TransformFinalBlock(userData, 0, userData.Length);
        var body = iv.Concat(cipher).ToArray();
        using var hmac = new HMACSHA256(macKey);
        return body.Concat(hmac.ComputeHash(body)).ToArray();
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < IvSize + 16 + TagSize) throw new CryptographicException("The data is invalid.");
        var (encryptionKey, macKey) = Keys(optionalEntropy);
        var bodyLength = encryptedData.Length - TagSize;
        using var hmac = new HMACSHA256(macKey);
        var expected = hmac.ComputeHash(encryptedData, 0, bodyLength);
        var difference = 0;
        for (var i = 0; i < TagSize; i++) difference |= expected[i] ^ encryptedData[bodyLength + i];
        if (difference != 0) throw new CryptographicException("The data is invalid, or it was protected by another user or with other entropy.");

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(encryptionKey, encryptedData.Take(IvSize).ToArray());
        return decryptor.TransformFinalBlock(encryptedData, IvSize, bodyLength - IvSize);
    }

    /// <summary>The encryption and MAC keys for this entropy, both drawn from the user's key.</summary>
    private static (byte[] Encryption, byte[] Mac) Keys(byte[]? entropy)
    {
        using var hmac = new HMACSHA256(UserKey());
        var e = entropy ?? new byte[0];
        return (hmac.ComputeHash(new byte[] { 1 }.Concat(e).ToArray()), hmac.ComputeHash(new byte[] { 2 }.Concat(e).ToArray()));
    }

    /// <summary>
    /// Made on first use: written beside its place and moved in, so when two processes make it at
    /// once the first one's key stays and both use it.
    /// </summary>
    private static byte[] UserKey()
    {
        if (!File.Exists(KeyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile)!);
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            var tmp = KeyFile + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(tmp, key);
            try { File.Move(tmp, KeyFile); }
            catch (IOException) when (File.Exists(KeyFile)) { File.Delete(tmp); }
        }
        return File.ReadAllBytes(KeyFile);
    }
}

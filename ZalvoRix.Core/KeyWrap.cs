/*
 * Wraps a document's content key for one device: the server agrees a fresh ECDH P-256 key with the
 * public key the device sent at activation, and SHA-256 of the shared secret encrypts the content
 * key with AES-GCM. The license carries the fresh public key and the wrapped key; only the device's
 * private key can unwrap it.
 */
using System.Security.Cryptography;

namespace ZalvoRix.Core;

public static class KeyWrap
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>The server's side: both results as base64, as VaultLicense holds them.</summary>
    public static (string EphemeralPublicKey, string WrappedKey) Wrap(byte[] contentKey, byte[] devicePublicKeySpki)
    {
        using var device = ECDiffieHellman.Create();
        device.ImportSubjectPublicKeyInfo(devicePublicKeySpki, out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var kek = ephemeral.DeriveKeyFromHash(device.PublicKey, HashAlgorithmName.SHA256);
        // Wrapped layout: nonce, ciphertext, tag.
        var wrapped = new byte[NonceSize + contentKey.Length + TagSize];
        RandomNumberGenerator.Fill(wrapped.AsSpan(0, NonceSize));
        using (var aes = new AesGcm(kek, TagSize))
            aes.Encrypt(wrapped.AsSpan(0, NonceSize), contentKey,
                wrapped.AsSpan(NonceSize, contentKey.Length), wrapped.AsSpan(NonceSize + contentKey.Length));
        CryptographicOperations.ZeroMemory(kek);
        return (Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()), Convert.ToBase64String(wrapped));
    }

    /// <summary>The viewer's side: the content key back, or CryptographicException for another device.</summary>
    public static byte[] Unwrap(VaultLicense license, ECDiffieHellman deviceKey)
    {
        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(license.EphemeralPublicKey), out _);
        var kek = deviceKey.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256);
        var wrapped = Convert.FromBase64String(license.WrappedKey);
        var key = new byte[wrapped.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(kek, TagSize))
            aes.Decrypt(wrapped.AsSpan(0, NonceSize), wrapped.AsSpan(NonceSize, key.Length),
                wrapped.AsSpan(NonceSize + key.Length), key);
        CryptographicOperations.ZeroMemory(kek);
        return key;
    }
}

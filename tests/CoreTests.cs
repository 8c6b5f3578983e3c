/*
 * Round-trips the Core pieces and checks that damaged input is refused: vault files encrypted in
 * one buffer or from a stream, random-access reads through VaultDecryptStream, license signing and
 * verification, trace code search and fuzzy matching, watermark expansion, and content-key
 * wrapping per device. The shared Key and Plain are random on each run, so the tests rely on round
 * trips rather than fixed ciphertexts.
 */
using System.Security.Cryptography;
using ZalvoRix.Core;

namespace ZalvoRix.Tests;

public class CoreTests
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    // Four full 1024-byte chunks and a short fifth one.
    private static readonly byte[] Plain = RandomNumberGenerator.GetBytes(4 * 1024 + 300);

    [Fact]
    public async Task A_document_is_read_back_whichever_way_it_was_protected()
    {
        var id = Guid.NewGuid();
        // The buffer overload and the streaming overload must produce files that decrypt to the
        // same bytes.
        var file = VaultFile.Encrypt(Plain, id, Key, 1024);
        using var streamed = new MemoryStream();
        await VaultFile.EncryptAsync(new MemoryStream(Plain), Plain.Length, streamed, id, Key, 1024);

        Assert.Equal(Plain, VaultFile.Decrypt(file, Key));
        Assert.Equal(Plain, VaultFile.Decrypt(streamed.ToArray(), Key));
        // The header records the id, the 1024-byte chunk size and the plaintext length, so a
        // reader can size the content before decrypting any chunk.
        Assert.Equal(new VaultFileInfo(id, 1024, Plain.Length), VaultFile.ReadHeader(streamed.ToArray()));
        // An empty input with the default chunk size still round-trips, to an empty result.
        Assert.Empty(VaultFile.Decrypt(VaultFile.Encrypt([], id, Key), Key));
    }

    [Fact]
    public async Task A_video_stream_reads_any_range_across_chunk_edges()
    {
        using var file = new MemoryStream();
        await VaultFile.EncryptAsync(new MemoryStream(Plain), Plain.Length, file, Guid.NewGuid(), Key, 1024);
        using var video = new VaultDecryptStream(file, Key, ownsFile: false);
        Assert.Equal(Plain.Length, video.Length);

        // The fixed seed makes the random starts and lengths repeat on every run; the fixed starts
        // sit just before and on the first edge (1023, 1024), on the last full chunk and the short
        // fifth one (4095, 4096), and on the final byte.
        var random = new Random(7);
        foreach (var start in new[] { 0, 1000, 1023, 1024, 4095, 4096, Plain.Length - 1 }
                     .Concat(Enumerable.Range(0, 20).Select(_ => random.Next(Plain.Length))))
        {
            // The length is capped at the bytes left after start, so no read runs past the end. Up
            // to 2499 bytes can cross two or three chunk edges.
            var buffer = new byte[Math.Min(random.Next(1, 2500), Plain.Length - start)];
            video.Position = start;
            video.ReadExactly(buffer);
            Assert.Equal(Plain.AsSpan(start, buffer.Length).ToArray(), buffer);
        }
        Assert.Equal(0, video.Read(new byte[10]));
    }

    [Fact]
    public void Damaged_moved_truncated_or_wrongly_keyed_files_are_refused()
    {
        var file = VaultFile.Encrypt(Plain, Guid.NewGuid(), Key, 1024);
        // Each stored chunk is its 1024 plaintext bytes followed by a tag, so chunk k begins at
        // HeaderSize + k * chunk.
        const int chunk = 1024 + VaultFile.TagSize;

        var alteredChunk = (byte[])file.Clone();
        // Flips one bit inside chunk 1.
        alteredChunk[VaultFile.HeaderSize + chunk + 5] ^= 1;
        var alteredHeader = (byte[])file.Clone();
        alteredHeader[30] ^= 1;
        // Chunks 0 and 1 swapped: both are full size, so only the index in the nonce tells them apart.
        var moved = (byte[])file.Clone();
        file.AsSpan(VaultFile.HeaderSize, chunk).CopyTo(moved.AsSpan(VaultFile.HeaderSize + chunk));
        file.AsSpan(VaultFile.HeaderSize + chunk, chunk).CopyTo(moved.AsSpan(VaultFile.HeaderSize));

        // Dropping the last byte cuts into the final chunk. Each case must fail both in whole-file
        // decryption and when read through the stream.
        foreach (var bad in new[] { alteredChunk, alteredHeader, moved, file[..^1] })
        {
            Assert.ThrowsAny<CryptographicException>(() => VaultFile.Decrypt(bad, Key));
            Assert.ThrowsAny<CryptographicException>(() =>
                new VaultDecryptStream(new MemoryStream(bad), Key, true).ReadExactly(new byte[Plain.Length]));
        }
        // An intact file under a different random key is refused too.
        Assert.ThrowsAny<CryptographicException>(() => VaultFile.Decrypt(file, RandomNumberGenerator.GetBytes(32)));
    }

    [Fact]
    public void Only_protected_files_have_a_header()
    {
        Assert.Throws<InvalidDataException>(() => VaultFile.ReadHeader("%PDF-1.7 not a protected file at all, but long enough"u8));
        Assert.Throws<InvalidDataException>(() => VaultFile.ReadHeader(new byte[10]));
    }

    [Fact]
    public void A_license_verifies_with_its_server_key_only()
    {
        using var server = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var license = new VaultLicense { LicenseId = Guid.NewGuid(), DocumentTitle = "Handbook", PrintsLeft = 2, ExpiresUtc = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        var serverKey = server.ExportSubjectPublicKeyInfo();

        // The signed license goes through serialization and back before it is verified. Verify
        // returns a license equal to the one that was signed.
        var signed = LicenseSigner.Deserialize(LicenseSigner.Serialize(LicenseSigner.Sign(license, server)));
        Assert.Equal(license, LicenseSigner.Verify(signed, serverKey));
        // A signature by any other key is rejected, even over identical content.
        Assert.Throws<CryptographicException>(() => LicenseSigner.Verify(LicenseSigner.Sign(license, forger), serverKey));
        // Each '2' byte in the payload becomes a '9', which alters fields such as PrintsLeft = 2,
        // while the signature stays the same.
        var altered = Convert.ToBase64String(Convert.FromBase64String(signed.Payload).Select(b => b == (byte)'2' ? (byte)'9' : b).ToArray());
        Assert.Throws<CryptographicException>(() => LicenseSigner.Verify(signed with { Payload = altered }, serverKey));
    }

    [Fact]
    public void Trace_codes_are_found_and_matched_despite_one_misread_character()
    {
        var code = TraceCodes.New();
        Assert.Matches($"^[{TraceCodes.Alphabet}]{{8}}$", code);
        // FindIn finds the formatted code inside other text, even in lower case.
        Assert.Equal([code], TraceCodes.FindIn("printed by ID " + TraceCodes.Format(code).ToLowerInvariant()));

        const string issued = "ACDE7FHJ", other = "KMNPQRTU";
        // O is read as Q (0 and O are folded together), and one character of the second half is wrong.
        Assert.Equal([issued], TraceCodes.Match("scan: ACDE-7FHK", [other, issued]));
        Assert.Equal(["KMNPQRTU"], TraceCodes.Match("KMNP ORTU", [issued, other]));
        // This text has one wrong character in each half, which is too many to match.
        Assert.Empty(TraceCodes.Match("ACXE-7FHK", [issued]));
    }

    [Fact]
    public void A_watermark_template_expands_to_lines_in_India_time()
    {
        var text = Watermark.Expand("{name} | {email} | | {org} {device} | {date} {time} | {ip}",
            "Rita", "rita@example.org", "Example Org", "10.0.0.5", "PC-1", new DateTime(2026, 3, 1, 20, 0, 0, DateTimeKind.Utc));
        // 20:00 UTC plus five and a half hours is 01:30 on the next day. The empty segment between
        // two bars produces no line.
        Assert.Equal("Rita\nrita@example.org\nExample Org PC-1\n02-Mar-2026 01:30\n10.0.0.5", text);
        // An empty template still yields the name and email as its first two lines.
        Assert.StartsWith("Rita\nrita@example.org\n", Watermark.Expand("", "Rita", "rita@example.org", "", "", "", DateTime.UtcNow));
    }

    [Fact]
    public void A_content_key_unwraps_only_on_the_device_it_was_wrapped_for()
    {
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var otherDevice = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The key is wrapped for one device's public key. The ephemeral key and the wrapped key
        // travel in the license.
        var (ephemeral, wrapped) = KeyWrap.Wrap(Key, device.ExportSubjectPublicKeyInfo());
        var license = new VaultLicense { EphemeralPublicKey = ephemeral, WrappedKey = wrapped };

        Assert.Equal(Key, KeyWrap.Unwrap(license, device));
        // Another device's private key gives a different shared secret, so unwrapping fails.
        Assert.ThrowsAny<CryptographicException>(() => KeyWrap.Unwrap(license, otherDevice));
    }
}

/*
 * Encrypts and decrypts documents into one layout: a 48-byte header (magic, version, document id,
 * chunk size, random nonce prefix, plaintext length) followed by chunks, each stored as ciphertext
 * plus a 16-byte AES-GCM tag. Encrypt and Decrypt work on whole arrays, and EncryptAsync streams
 * the same layout between streams. DecryptChunk seeks to and verifies a single chunk after
 * ReadHeader has parsed the header. Every path shares ChunkCount and ChunkNonce and authenticates
 * the full header plus a last-chunk flag, so the paths stay compatible only while these agree.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace ZalvoRix.Core;

/// <summary>
/// ChunkSize and PlainLength together fix the chunk count and every chunk offset in the file.
/// </summary>
public sealed record VaultFileInfo(Guid DocumentId, int ChunkSize, long PlainLength);

/// <summary>
/// Chunked authenticated encryption used by every ZalvoRix file. Each chunk
/// is an independently verified AES-GCM message, so a document can be read one
/// chunk at a time.
/// </summary>
public static class VaultFile
{
    /// <summary>
    /// Header bytes: 0..3 magic, 4 version, 5..7 unused, 8..23 document id, 24..27 chunk size,
    /// 28..39 nonce prefix, 40..47 plaintext length.
    /// </summary>
    public const int HeaderSize = 48;
    public const int TagSize = 16;
    public const int DefaultChunkSize = 64 * 1024;
    public const string Extension = ".ipkv";

    private static readonly byte[] Magic = "IPKV"u8.ToArray();
    private const byte Version = 1;

    public static byte[] Encrypt(byte[] plain, Guid documentId, byte[] contentKey, int chunkSize = DefaultChunkSize)
    {
        // Only 32-byte keys pass, so AES-256 is always used even though AesGcm would also accept
        // 16- or 24-byte keys.
        if (contentKey.Length != 32) throw new ArgumentException("Content key must be 32 bytes.", nameof(contentKey));
        if (chunkSize < 1024) throw new ArgumentOutOfRangeException(nameof(chunkSize));

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[4] = Version;
        // bytes 5..7 reserved/flags
        documentId.TryWriteBytes(header.AsSpan(8, 16)); // little-endian GUID fields
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24, 4), chunkSize);
        RandomNumberGenerator.Fill(header.AsSpan(28, 12)); // per-file nonce prefix

        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40, 8), plain.Length);
        long chunks = ChunkCount(plain.Length, chunkSize);
        // For example, 150000 bytes in 65536-byte chunks give 3 chunks (65536, 65536, 18928) and a
        // file of 48 + 150000 + 3*16 = 150096 bytes. An empty document still gets one empty chunk,
        // making a 64-byte file.
        var file = new byte[HeaderSize + plain.Length + chunks * TagSize];
        header.CopyTo(file, 0);

        using var aes = new AesGcm(contentKey, TagSize);
        var nonce = new byte[12];
        // The additional data is the whole header plus one flag byte, so altering any header
        // field, such as length or chunk size, makes every tag fail.
        var aad = new byte[HeaderSize + 1];
        header.CopyTo(aad, 0);

        long done = 0;
        int chunkPos = HeaderSize;
        for (long i = 0; i < chunks; i++)
        {
            int len = (int)Math.Min(chunkSize, plain.Length - done);
            ChunkNonce(header, i, nonce);
            // Only the final chunk carries flag 1, so a chunk moved into or out of the last
            // position fails authentication rather than decrypting as a shorter document.
            aad[HeaderSize] = i == chunks - 1 ? (byte)1 : (byte)0;
            aes.Encrypt(nonce,
                plain.AsSpan((int)done, len),
                file.AsSpan(chunkPos, len),
                file.AsSpan(chunkPos + len, TagSize), aad);
            done += len;
            // Each chunk is written as len ciphertext bytes followed directly by its tag.
            chunkPos += len + TagSize;
        }
        return file;
    }

    public static byte[] Decrypt(byte[] file, byte[] contentKey)
    {
        var info = ReadHeader(file);
        long expected = HeaderSize + info.PlainLength + ChunkCount(info.PlainLength, info.ChunkSize) * TagSize;
        // The exact size check guarantees that every span in the loop lies inside file, so
        // truncated or padded input is rejected before any decryption.
        if (file.LongLength != expected) throw new CryptographicException("The protected file is damaged or incomplete.");

        var plain = new byte[info.PlainLength];
        var header = file.AsSpan(0, HeaderSize);
        long chunks = ChunkCount(info.PlainLength, info.ChunkSize);
        using var aes = new AesGcm(contentKey, TagSize);
        var nonce = new byte[12];
        var aad = new byte[HeaderSize + 1];
        header.CopyTo(aad);

        long done = 0;
        int chunkPos = HeaderSize;
        for (long i = 0; i < chunks; i++)
        {
            int len = (int)Math.Min(info.ChunkSize, info.PlainLength - done);
            ChunkNonce(header, i, nonce);
            aad[HeaderSize] = i == chunks - 1 ? (byte)1 : (byte)0;
            // A tag mismatch from a wrong key, an altered chunk or header, or a chunk at the wrong
            // position throws and aborts the whole document.
            aes.Decrypt(nonce,
                file.AsSpan(chunkPos, len),
                file.AsSpan(chunkPos + len, TagSize),
                plain.AsSpan((int)done, len), aad);
            done += len;
            chunkPos += len + TagSize;
        }
        return plain;
    }

    public static async Task EncryptAsync(Stream input, long length, Stream output, Guid documentId, byte[] contentKey,
        int chunkSize = DefaultChunkSize, CancellationToken ct = default)
    {
        if (contentKey.Length != 32) throw new ArgumentException("Content key must be 32 bytes.", nameof(contentKey));

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[4] = Version;
        documentId.TryWriteBytes(header.AsSpan(8, 16));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24, 4), chunkSize);
        RandomNumberGenerator.Fill(header.AsSpan(28, 12));
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40, 8), length);
        // The header is written before any chunk, so length must be known up front; it is part of
        // every chunk's additional data.
        await output.WriteAsync(header, ct);

        long chunks = ChunkCount(length, chunkSize);
        // One reusable buffer pair instead of length-proportional allocations:
        // AES-GCM has fixed-size tags, so we can stream chunk N immediately and
        // never hold the whole plaintext or ciphertext in RAM.
        var plain = new byte[chunkSize];
        var cipher = new byte[chunkSize + TagSize];
        var nonce = new byte[12];
        var aad = new byte[HeaderSize + 1];
        header.CopyTo(aad, 0);

        using var aes = new AesGcm(contentKey, TagSize);
        long done = 0;
        for (long i = 0; i < chunks; i++)
        {
            int len = (int)Math.Min(chunkSize, length - done);
            // If input ends before length bytes, this throws, and output keeps the header and the
            // chunks already written.
            await input.ReadExactlyAsync(plain.AsMemory(0, len), ct);
            ChunkNonce(header, i, nonce);
            aad[HeaderSize] = i == chunks - 1 ? (byte)1 : (byte)0;
            aes.Encrypt(nonce, plain.AsSpan(0, len), cipher.AsSpan(0, len), cipher.AsSpan(len, TagSize), aad);
            // Tag and ciphertext go out as one block, matching the array layout that Encrypt
            // builds.
            await output.WriteAsync(cipher.AsMemory(0, len + TagSize), ct);
            done += len;
        }
        CryptographicOperations.ZeroMemory(plain);
    }

    /// <summary>
    /// Decrypts one chunk from a protected file.
    /// </summary>
    internal static int DecryptChunk(Stream file, ReadOnlySpan<byte> header, VaultFileInfo info,
        AesGcm aes, long index, byte[] cipherBuffer, Span<byte> plain)
    {
        // Callers pass info from ReadHeader together with the same header bytes, an AesGcm built
        // from the content key, and a cipherBuffer of at least ChunkSize + TagSize bytes. The
        // stream must be seekable.
        long chunks = ChunkCount(info.PlainLength, info.ChunkSize);
        if (index < 0 || index >= chunks) throw new ArgumentOutOfRangeException(nameof(index));
        int len = (int)Math.Min(info.ChunkSize, info.PlainLength - (index * info.ChunkSize));
        // With ChunkSize 65536 and PlainLength 150000, index 2 starts at 48 + 2*65552 = 131152 and
        // holds 150000 - 131072 = 18928 bytes.
        file.Position = HeaderSize + index * (info.ChunkSize + (long)TagSize);
        file.ReadExactly(cipherBuffer.AsSpan(0, len + TagSize));

        Span<byte> nonce = stackalloc byte[12];
        ChunkNonce(header, index, nonce);
        Span<byte> aad = stackalloc byte[HeaderSize + 1];
        header.CopyTo(aad);
        // The flag is recomputed from the chunk count, so a chunk verifies only at the index and
        // position it was encrypted for.
        aad[HeaderSize] = index == chunks - 1 ? (byte)1 : (byte)0;
        aes.Decrypt(nonce, cipherBuffer.AsSpan(0, len), cipherBuffer.AsSpan(len, TagSize), plain[..len], aad);
        return len;
    }

    public static VaultFileInfo ReadHeader(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeaderSize || !file[..4].SequenceEqual(Magic))
            throw new InvalidDataException("This is not an ZalvoRix file.");
        if (file[4] != Version)
            throw new InvalidDataException($"Unsupported file version {file[4]}. Please update the viewer.");
        int chunkSize = BinaryPrimitives.ReadInt32LittleEndian(file.Slice(24, 4));
        long plainLength = BinaryPrimitives.ReadInt64LittleEndian(file.Slice(40, 8));
        // Uses the same 1024-byte minimum as Encrypt. A negative length would break ChunkCount and
        // the size checks.
        if (chunkSize < 1024 || plainLength < 0) throw new InvalidDataException("The protected file header is damaged.");
        return new VaultFileInfo(new Guid(file.Slice(8, 16)), chunkSize, plainLength);
    }

    /// <summary>
    /// Ceiling division with a floor of one chunk: length 65536 with chunk size 65536 gives 1
    /// chunk, and 65537 gives 2.
    /// </summary>
    internal static long ChunkCount(long length, int chunkSize) => Math.Max(1, (length + chunkSize - 1) / chunkSize);

    private static void ChunkNonce(ReadOnlySpan<byte> header, long index, Span<byte> nonce)
    {
        header.Slice(28, 12).CopyTo(nonce);
        // XOR the chunk index into the trailing 64 bits so every chunk has a
        // unique 96-bit nonce while the prefix remains unpredictable.
        ulong tail = BinaryPrimitives.ReadUInt64LittleEndian(nonce[4..]) ^ (ulong)index;
        // Chunk 0 uses the prefix unchanged. Because the index is XORed little-endian, chunk 1
        // flips only the lowest bit of nonce byte 4.
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], tail);
    }
}

/*
 * Signs and verifies licenses, creates and finds eight-character trace codes in text, expands
 * watermark templates, and names event kinds as string constants. A license is serialized to JSON
 * and signed with ECDSA over SHA-256, and the signed bytes travel in base64. Trace codes are
 * matched exactly, or against issued codes with one character allowed to differ. Watermark text
 * uses India time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace ZalvoRix.Core;
public sealed record SignedLicense(string Payload, string Signature);
public static class LicenseSigner
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The payload holds the exact signed bytes, so Verify checks those bytes without serializing
    /// the license again.
    /// </summary>
    public static SignedLicense Sign(VaultLicense license, ECDsa signingKey)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(license, Json);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(signingKey.SignData(bytes, HashAlgorithmName.SHA256)));
    }
    public static VaultLicense Verify(SignedLicense signed, byte[] serverPublicKeySpki)
    {
        var bytes = Convert.FromBase64String(signed.Payload);
        var signature = Convert.FromBase64String(signed.Signature);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(serverPublicKeySpki, out _);
        // The signature is checked before any deserialization, and a mismatch throws.
        if (!ecdsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("The license signature is not valid.");
        }
        // A payload of JSON null deserializes to null, and that case throws as well.
        return JsonSerializer.Deserialize<VaultLicense>(bytes, Json)
               ?? throw new CryptographicException("The license is empty.");
    }
    public static string Serialize(SignedLicense signed) => JsonSerializer.Serialize(signed, Json);
    public static SignedLicense Deserialize(string json) =>
        JsonSerializer.Deserialize<SignedLicense>(json, Json)!;
}
public static class TraceCodes
{
    public const string Alphabet = "ACDEFHJKMNPQRTUVWXY34679";
    public const string Prefix = "ID ";
    /// <summary>
    /// Matches two groups of four alphabet characters, with an optional hyphen, en dash, em dash or
    /// space between them.
    /// </summary>
    static readonly Regex Pattern = new("[ACDEFHJKMNPQRTUVWXY34679]{4}[-–— ]?[ACDEFHJKMNPQRTUVWXY34679]{4}", RegexOptions.Compiled);
    /// <summary>
    /// A zero-width lookahead with captures, so matches can overlap and every start position is
    /// tried. Any letter or digit is allowed here so that a misread character can still be
    /// compared.
    /// </summary>
    static readonly Regex Loose = new(@"(?=([A-Z0-9]{4})[-–— ]?([A-Z0-9]{4}))", RegexOptions.Compiled);
    public static string New()
    {
        Span<char> chars = stackalloc char[8];
        // Each character is one of 24, drawn with a cryptographic generator, which gives 24^8,
        // about 1.1e11, codes.
        for (var i = 0; i < 8; i++) chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }
    public static string Format(string code) =>
        code.Length == 8 ? $"{code[..4]}-{code[4..]}" : code;
    public static IEnumerable<string> FindIn(string text)
    {
        foreach (Match m in Pattern.Matches(Normalize(text)))
            yield return new string(m.Value.Where(Alphabet.Contains).ToArray());
    }
    public static IEnumerable<string> Match(string text, IReadOnlyCollection<string> issued)
    {
        // With no issued codes, this falls back to exact alphabet matching.
        if (issued.Count == 0) { foreach (var code in FindIn(text)) yield return code; yield break; }
        // Each issued code is indexed under its first half (with "<") and its second half (with
        // ">"). A read with one wrong character still shares an intact half with its code.
        var byHalf = new Dictionary<string, List<string>>();
        foreach (var code in issued.Where(c => c.Length == 8))
            foreach (var half in new[] { "<" + code[..4], ">" + code[4..] })
                (byHalf.TryGetValue(half, out var list) ? list : byHalf[half] = new()).Add(code);
        var next = 0;
        foreach (Match m in Loose.Matches(Normalize(text)))
        {
            // Overlapping lookahead matches that start inside the last accepted code are skipped.
            if (m.Index < next) continue;
            var read = m.Groups[1].Value + m.Groups[2].Value;
            var hit = (byHalf.GetValueOrDefault("<" + read[..4]) ?? new()).Concat(byHalf.GetValueOrDefault(">" + read[4..]) ?? new())
                .FirstOrDefault(code => code.Zip(read).Count(p => p.First != p.Second) <= 1);
            if (hit is null) continue;
            yield return hit;
            // Moves past the accepted second half so that its characters are not reused.
            next = m.Groups[2].Index + 4;
        }
    }
    static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text.ToUpperInvariant())
            sb.Append(c switch { '0' or 'O' => 'Q', 'G' => '6', _ => c });
        return sb.ToString();
    }
}
public static class Watermark
{
    public const string DefaultTemplate = "{name} | {email} | {date} {time} | {ip}";
    static readonly TimeZoneInfo India = FindIndia();
    static TimeZoneInfo FindIndia()
    {
        foreach (var id in new[] { "India Standard Time", "Asia/Kolkata" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); } catch (TimeZoneNotFoundException) { }
        // If neither zone id resolves, a fixed +5:30 (330-minute) zone is used.
        return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromMinutes(330), "IST", "IST");
    }
    public static string Expand(string template, string name, string email, string org, string ip, string device, DateTime utc)
    {
        // The input is treated as UTC whatever its Kind.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), India);
        // A blank template uses the default. Placeholders are replaced literally, and unknown ones
        // stay as they are.
        var text = new System.Text.StringBuilder(string.IsNullOrWhiteSpace(template) ? DefaultTemplate : template)
            .Replace("{name}", name).Replace("{email}", email).Replace("{org}", org)
            .Replace("{ip}", ip).Replace("{device}", device)
            .Replace("{date}", local.ToString("dd-MMM-yyyy")).Replace("{time}", local.ToString("HH:mm")).ToString();
        // Each bar becomes a line break, and segments are trimmed. For example, "A | B |  | C"
        // gives "A\nB\nC" because empty segments are dropped.
        return string.Join("\n", text.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }
}
public static class EventKinds
{
    public const string LicenseIssued = "LicenseIssued";
    public const string Denied = "Denied";
    public const string Opened = "Opened";
    public const string PageViewed = "PageViewed";
    public const string Printed = "Printed";
    public const string PrintDenied = "PrintDenied";
    public const string CaptureToolSeen = "CaptureToolSeen";
    public const string RemoteSessionBlocked = "RemoteSessionBlocked";
    public const string VirtualMachineBlocked = "VirtualMachineBlocked";
    public const string DeviceActivated = "DeviceActivated";
    public const string WebOpened = "WebOpened";
    public const string PhoneDetected = "PhoneDetected";
    public const string CameraBlocked = "CameraBlocked";
    public const string NoCamera = "NoCamera";
    public const string LeakSearch = "LeakSearch";
    public const string InviteSent = "InviteSent";
    public const string StoreSale = "StoreSale";
    public const string LmsLaunch = "LmsLaunch";
    public const string EditorOpened = "EditorOpened";
    public const string Edited = "Edited";
    public const string EmailProtected = "EmailProtected";
}

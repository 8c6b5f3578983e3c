/*
 * VaultServer is a small stand-in for the organization's document server, so that the viewer can
 * be tried and tested without one; it is not part of the product. At start it reads the library
 * file named by --library, makes a fresh license signing key and an activation key for each reader
 * (printed on the console in place of mailing it), and protects each document once with its own
 * content key. Devices, activation codes, prints used and events are kept in memory only, so they
 * are gone when it stops.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UglyToad.PdfPig;
using ZalvoRix.Core;

var builder = WebApplication.CreateBuilder(args);
// Keeps the "Now listening on" lines but not a line per request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var libraryPath = Path.GetFullPath(builder.Configuration["library"]
    ?? throw new InvalidOperationException("Start with --library <path of library.json>."));
var folder = Path.GetDirectoryName(libraryPath)!;
var libraryJson = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    RespectNullableAnnotations = true,
    ReadCommentHandling = JsonCommentHandling.Skip,
    AllowTrailingCommas = true,
};
var library = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(libraryPath), libraryJson)
    ?? throw new InvalidDataException("The library file is empty.");

var started = DateTime.UtcNow;
using var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var signingKeySpki = Convert.ToBase64String(signingKey.ExportSubjectPublicKeyInfo());

var readers = new Dictionary<string, Reader>(StringComparer.OrdinalIgnoreCase);
foreach (var entry in library.Readers)
{
    var reader = new Reader(Guid.NewGuid(), entry.Email.Trim(), entry.Name, NewActivationKey());
    if (!readers.TryAdd(reader.Email, reader)) throw new InvalidDataException($"The reader {reader.Email} is listed twice.");
    Console.WriteLine($"Activation key for {reader.Email}: {reader.ActivationKey}");
}

// Each document is protected once, to a file in a temporary folder that is removed on a clean stop.
var store = Directory.CreateTempSubdirectory("vaultserver-");
app.Lifetime.ApplicationStopped.Register(() => store.Delete(true));
var documents = new List<Document>();
foreach (var entry in library.Documents)
{
    var path = Path.Combine(folder, entry.File);
    var id = Guid.NewGuid();
    var contentKey = RandomNumberGenerator.GetBytes(32);
    var mediaType = MediaTypes.VideoFromExtension(Path.GetExtension(path)) ?? MediaTypes.Pdf;
    var pages = mediaType == MediaTypes.Pdf ? PageCount(path) : 0;
    var protectedPath = Path.Combine(store.FullName, id + VaultFile.Extension);
    long size;
    await using (var input = File.OpenRead(path))
    await using (var output = File.Create(protectedPath))
    {
        size = input.Length;
        await VaultFile.EncryptAsync(input, size, output, id, contentKey);
    }
    documents.Add(new Document(id, entry, mediaType, pages, size, AsUtc(entry.ExpiresUtc), protectedPath, contentKey));
    Console.WriteLine($"Document {id} {entry.Title} ({mediaType}, {pages} pages, {size} bytes)");
}

(string FilePath, ViewerUpdateInfo Info)? update = null;
if (library.ViewerUpdate is { } published)
{
    var path = Path.Combine(folder, published.File);
    await using var file = File.OpenRead(path);
    update = (path, new ViewerUpdateInfo(published.Version, file.Length, "download/" + Path.GetFileName(path),
        Convert.ToHexString(await SHA256.HashDataAsync(file))));
}
var modelPath = library.PhoneModel is { } model ? Path.Combine(folder, model) : null;
if (modelPath is not null && !File.Exists(modelPath)) throw new FileNotFoundException("The phone model named in the library is missing.", modelPath);

// Everything below changes while serving and is only touched under this lock.
var gate = new Lock();
var devices = new Dictionary<string, Device>(StringComparer.Ordinal);   // by device token
var codes = new Dictionary<Guid, Code>();                               // by reader id, one live code each
var printsUsed = new Dictionary<(Guid Reader, Guid Document), int>();
var events = new List<(string Reader, ViewerEvent Event)>();

// The two activation calls are open; every other api call needs a device token.
app.MapPost("api/activation/code", (CodeRequest request) =>
{
    if (request.Email is { } email && readers.TryGetValue(email.Trim(), out var reader))
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        lock (gate) codes[reader.Id] = new Code(code, DateTime.UtcNow.AddMinutes(10));
        Console.WriteLine($"Activation code for {reader.Email}: {code}");
    }
    // The same answer for an unknown email, so the call does not tell who has an account.
    return Results.Accepted();
});

app.MapPost("api/activation", (ActivateRequest request) =>
{
    byte[] publicKey;
    try
    {
        publicKey = Convert.FromBase64String(request.DevicePublicKey ?? "");
        using var ecdh = ECDiffieHellman.Create();
        ecdh.ImportSubjectPublicKeyInfo(publicKey, out _);
        if (ecdh.ExportParameters(false).Curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
            throw new CryptographicException("Not a P-256 key.");
    }
    catch (Exception e) when (e is FormatException or CryptographicException)
    {
        return Error(400, "The device key is not valid. Please update the viewer.");
    }

    var secret = request.ActivationKey ?? "";
    var reader = readers.GetValueOrDefault((request.Email ?? "").Trim());
    var accepted = false;
    if (reader is not null)
        lock (gate)
        {
            var code = codes.GetValueOrDefault(reader.Id);
            if (Same(secret, reader.ActivationKey)) accepted = true;
            else if (code is not null && code.ExpiresUtc > DateTime.UtcNow && Same(secret, code.Value))
            {
                accepted = true;
                codes.Remove(reader.Id);   // a code works once
            }
        }
    if (!accepted || reader is null) return Error(403, "That activation key or code is not valid.");

    var device = new Device(Guid.NewGuid(), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), reader,
        request.DeviceFingerprint ?? "", request.DeviceName ?? "", publicKey);
    lock (gate) devices.Add(device.Token, device);
    Log(EventKinds.DeviceActivated, Guid.Empty, $"{reader.Email} on {device.Name} ({device.Id})", reader);
    return Results.Ok(new ActivateResponse(device.Id, device.Token, reader.Name, reader.Email,
        library.Organization, signingKeySpki));
});

var secured = app.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    if (Caller(context.HttpContext) is not { } device)
        return Error(401, "This PC is not activated with the server. Please activate this PC again.");
    context.HttpContext.Items[typeof(Device)] = device;
    return await next(context);
});

secured.MapGet("api/library", () => documents.Select(d => new LibraryItem(d.Id, d.Entry.Title, d.PageCount,
    d.Size, d.ExpiresUtc, d.Entry.AllowPrint, started, d.MediaType)));

secured.MapPost("api/licenses", (LicenseRequest request, HttpContext http) =>
{
    var device = Me(http);
    var reader = device.Reader;
    if (Find(request.DocumentId) is not { } doc) return Error(404, "That document is not in the library.");
    var now = DateTime.UtcNow;
    if (doc.ExpiresUtc <= now)
    {
        Log(EventKinds.Denied, doc.Id, $"{reader.Email}: expired on {doc.ExpiresUtc:u}", reader);
        return Error(403, $"This document expired on {doc.ExpiresUtc:u} and can no longer be opened.");
    }

    var (ephemeralKey, wrappedKey) = KeyWrap.Wrap(doc.ContentKey, device.PublicKey);
    var traceCode = TraceCodes.New();
    SignedLicense signed;
    lock (gate)   // for the prints count, and one signer at a time
        signed = LicenseSigner.Sign(new VaultLicense
        {
            LicenseId = Guid.NewGuid(),
            DocumentId = doc.Id,
            DocumentTitle = doc.Entry.Title,
            MediaType = doc.MediaType,
            PageCount = doc.PageCount,
            ReaderId = reader.Id,
            ReaderEmail = reader.Email,
            ReaderName = reader.Name,
            DeviceId = device.Id,
            IssuedUtc = now,
            ExpiresUtc = doc.ExpiresUtc,
            OfflineUntilUtc = now.AddDays(doc.Entry.OfflineDays),
            AllowPrint = doc.Entry.AllowPrint,
            PrintsLeft = PrintsLeft(reader, doc),
            BlockRemoteDesktop = doc.Entry.BlockRemoteDesktop,
            BlockVirtualMachine = doc.Entry.BlockVirtualMachine,
            PhoneGuardMode = doc.Entry.PhoneGuardMode,
            TraceCode = traceCode,
            WatermarkText = Watermark.Expand(doc.Entry.WatermarkTemplate ?? "", reader.Name, reader.Email,
                library.Organization, IpOf(http), device.Name, now),
            EphemeralPublicKey = ephemeralKey,
            WrappedKey = wrappedKey,
        }, signingKey);
    Log(EventKinds.LicenseIssued, doc.Id, $"{reader.Email} on {device.Name}, trace code {TraceCodes.Format(traceCode)}", reader);
    return Results.Ok(signed);
});

secured.MapGet("api/documents/{id:guid}/file", (Guid id) => Find(id) is { } doc
    ? Results.File(doc.ProtectedPath, "application/octet-stream")
    : Error(404, "That document is not in the library."));

secured.MapPost("api/print", (PrintRequest request, HttpContext http) =>
{
    var reader = Me(http).Reader;
    if (Find(request.DocumentId) is not { } doc) return Error(404, "That document is not in the library.");
    string? refusal;
    int? left;
    lock (gate)
    {
        left = doc.Entry.AllowPrint ? PrintsLeft(reader, doc) : 0;
        refusal = !doc.Entry.AllowPrint ? "Printing is not allowed for this document."
            : doc.ExpiresUtc <= DateTime.UtcNow ? "This document has expired."
            : left <= 0 ? "No prints are left for this document."
            : null;
        // A null limit means no limit, so nothing is counted and PrintsLeft stays null.
        if (refusal is null && left is not null)
        {
            printsUsed[(reader.Id, doc.Id)] = printsUsed.GetValueOrDefault((reader.Id, doc.Id)) + 1;
            left--;
        }
    }
    if (refusal is not null)
    {
        Log(EventKinds.PrintDenied, doc.Id, $"{reader.Email}: {refusal}", reader);
        return Results.Ok(new PrintResponse(false, left, refusal));
    }
    Log(EventKinds.Printed, doc.Id,
        $"{reader.Email}: {request.Pages} pages on {request.PrinterName}, {left?.ToString() ?? "no limit"} left", reader);
    return Results.Ok(new PrintResponse(true, left, left is null ? "Printing allowed." : $"Printing allowed; {left} left."));
});

secured.MapPost("api/events", (List<ViewerEvent?> batch, HttpContext http) =>
{
    var reader = Me(http).Reader;
    foreach (var e in batch)
        if (e is not null) Keep(e, reader);
    return Results.NoContent();
});

// The published viewer and the phone model are fetched by the viewer without a device token
// (Updater and PhoneGuard), so these stay open; they carry nothing protected.
app.MapGet("api/viewer/latest", () => update is { } u
    ? Results.Ok(u.Info)
    : Error(404, "No viewer update is published."));

app.MapGet("download/{name}", (string name) => update is { } u && name == Path.GetFileName(u.FilePath)
    ? Results.File(u.FilePath, "application/octet-stream")
    : Error(404, "There is no such download."));

app.MapGet("download/model/phone-detect.onnx", () => modelPath is not null
    ? Results.File(modelPath, "application/octet-stream")
    : Error(404, "No phone model is published."));

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Enter {string.Join(" or ", app.Urls)} as the server address in the viewer."));
app.Run();

Document? Find(Guid id) => documents.FirstOrDefault(d => d.Id == id);

Device? Caller(HttpContext http)
{
    var header = http.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    lock (gate) return devices.GetValueOrDefault(header["Bearer ".Length..].Trim());
}

static Device Me(HttpContext http) => (Device)http.Items[typeof(Device)]!;

// Callers hold the lock. Null means the document sets no limit.
int? PrintsLeft(Reader reader, Document doc) => doc.Entry.PrintsLeft is { } limit
    ? Math.Max(0, limit - printsUsed.GetValueOrDefault((reader.Id, doc.Id)))
    : null;

void Log(string kind, Guid documentId, string detail, Reader reader) =>
    Keep(new ViewerEvent(documentId, kind, detail, DateTime.UtcNow), reader);

// One console line per event; control characters are blanked so a detail can't forge other lines.
void Keep(ViewerEvent e, Reader reader)
{
    lock (gate)
    {
        events.Add((reader.Email, e));
        Console.WriteLine($"Event {OneLine(e.Kind)} {e.DocumentId} {OneLine(e.Detail)}");
    }
}

static string OneLine(string? text) => string.Concat((text ?? "").Select(c => char.IsControl(c) ? ' ' : c));

static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

static string IpOf(HttpContext http) => http.Connection.RemoteIpAddress is { } ip
    ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString()
    : "";

static DateTime? AsUtc(DateTime? time) => time is not { } t ? null
    : t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime();

static int PageCount(string path)
{
    using var pdf = PdfDocument.Open(path);
    return pdf.NumberOfPages;
}

// 16 symbols of the trace code alphabet, which leaves out look-alikes, in groups of four.
static string NewActivationKey() =>
    string.Join('-', RandomNumberGenerator.GetString(TraceCodes.Alphabet, 16).Chunk(4).Select(g => new string(g)));

// Compares keys and codes in constant time, ignoring case, spaces and hyphens.
static bool Same(string typed, string expected)
{
    static byte[] Plain(string s) => Encoding.UTF8.GetBytes(string.Concat(s.Where(char.IsLetterOrDigit)).ToUpperInvariant());
    return CryptographicOperations.FixedTimeEquals(Plain(typed), Plain(expected));
}

/// <summary>The library file: the organization, its readers and its documents.</summary>
sealed record LibraryFile
{
    public string Organization { get; init; } = "";
    public List<ReaderEntry> Readers { get; init; } = [];
    public List<DocumentEntry> Documents { get; init; } = [];
    /// <summary>The published viewer, served at download/{file name}; optional.</summary>
    public UpdateEntry? ViewerUpdate { get; init; }
    /// <summary>The phone detection model, served at download/model/phone-detect.onnx; optional.</summary>
    public string? PhoneModel { get; init; }
}

sealed record ReaderEntry
{
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
}

/// <summary>One document; File is relative to the library file. The defaults apply when a name is left out.</summary>
sealed record DocumentEntry
{
    public string File { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>Null means no expiry.</summary>
    public DateTime? ExpiresUtc { get; init; }
    public bool AllowPrint { get; init; }
    /// <summary>Prints each reader may make; null means no limit.</summary>
    public int? PrintsLeft { get; init; }
    public int PhoneGuardMode { get; init; }
    public bool BlockRemoteDesktop { get; init; } = true;
    public bool BlockVirtualMachine { get; init; } = true;
    /// <summary>Null or empty means Watermark.DefaultTemplate.</summary>
    public string? WatermarkTemplate { get; init; }
    public int OfflineDays { get; init; } = 7;
}

sealed record UpdateEntry
{
    public string Version { get; init; } = "";
    public string File { get; init; } = "";
}

sealed record CodeRequest(string? Email);

sealed record Reader(Guid Id, string Email, string Name, string ActivationKey);

sealed record Document(Guid Id, DocumentEntry Entry, string MediaType, int PageCount, long Size, DateTime? ExpiresUtc,
    string ProtectedPath, byte[] ContentKey);

sealed record Device(Guid Id, string Token, Reader Reader, string Fingerprint, string Name, byte[] PublicKey);

sealed record Code(string Value, DateTime ExpiresUtc);

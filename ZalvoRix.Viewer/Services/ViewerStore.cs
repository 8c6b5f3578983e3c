/*
 * The device's local state under one data folder: the settings saved at activation, the device's
 * ECDH key, the last library list, and the licenses and protected files kept for offline use.
 * Deactivate removes all of it but the key, which stays the device's own, and the server address.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoRix.Core;

namespace ZalvoRix.Viewer.Services;

/// <summary>What the activation returned, and the server it was made with.</summary>
public sealed class ViewerSettings
{
    public string ServerUrl { get; set; } = "";
    public string ReaderName { get; set; } = "";
    public string ReaderEmail { get; set; } = "";
    public string OrganizationName { get; set; } = "";
    public Guid DeviceId { get; set; }
    public string DeviceToken { get; set; } = "";
    public string ServerSigningKey { get; set; } = "";
}

public sealed class ViewerStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ViewerStore(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvoRix");
        Directory.CreateDirectory(Root);
        Settings = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<ViewerSettings>(File.ReadAllText(SettingsPath), Json) ?? new()
            : new();
    }

    public string Root { get; }
    public ViewerSettings Settings { get; private set; }
    public bool IsActivated => Settings.DeviceToken.Length > 0;

    private string SettingsPath => Path.Combine(Root, "settings.json");
    private string LibraryPath => Path.Combine(Root, "library.json");
    private string KeyPath => Path.Combine(Root, "device.key");
    /// <summary>Saved licenses and protected files, one pair per document.</summary>
    private string DocumentsFolder => Path.Combine(Root, "documents");

    public string DefaultServerUrl() => BuildSetting("DefaultServerUrl");

    /// <summary>A setting baked into this build as assembly metadata; "" when absent.</summary>
    public static string BuildSetting(string name) =>
        typeof(ViewerStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == name)?.Value ?? "";

    /// <summary>The device's key, made on first use; each call returns a new instance to dispose.</summary>
    public ECDiffieHellman DeviceKey()
    {
        var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(KeyPath)) key.ImportPkcs8PrivateKey(File.ReadAllBytes(KeyPath), out _);
        else File.WriteAllBytes(KeyPath, key.ExportPkcs8PrivateKey());
        return key;
    }

    /// <summary>A stable hash of this machine and Windows account; it does not change with Windows updates.</summary>
    public static string DeviceFingerprint() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}")));

    public void SaveActivation(string server, ActivateResponse response) => Save(new ViewerSettings
        {
            ServerUrl = server,
            ReaderName = response.ReaderName,
            ReaderEmail = response.ReaderEmail,
            OrganizationName = response.OrganizationName,
            DeviceId = response.DeviceId,
            DeviceToken = response.DeviceToken,
            ServerSigningKey = response.ServerSigningKey,
        });

    private void Save(ViewerSettings settings)
    {
        Settings = settings;
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Json));
    }

    public void CacheLibrary(List<LibraryItem> items) =>
        File.WriteAllText(LibraryPath, JsonSerializer.Serialize(items, Json));

    public List<LibraryItem>? CachedLibrary() => File.Exists(LibraryPath)
        ? JsonSerializer.Deserialize<List<LibraryItem>>(File.ReadAllText(LibraryPath), Json)
        : null;

    public void SaveLicense(Guid documentId, SignedLicense license)
    {
        Directory.CreateDirectory(DocumentsFolder);
        File.WriteAllText(Path.Combine(DocumentsFolder, documentId + ".license"), LicenseSigner.Serialize(license));
    }

    /// <summary>The license saved for offline use, or null.</summary>
    public SignedLicense? SavedLicense(Guid documentId)
    {
        var path = Path.Combine(DocumentsFolder, documentId + ".license");
        return File.Exists(path) ? LicenseSigner.Deserialize(File.ReadAllText(path)) : null;
    }

    /// <summary>Where the protected file of a document is kept.</summary>
    public string DocumentPath(Guid documentId)
    {
        Directory.CreateDirectory(DocumentsFolder);
        return Path.Combine(DocumentsFolder, documentId + VaultFile.Extension);
    }

    /// <summary>
    /// Removes the account, the saved documents and offline access. The server address stays, so
    /// the activation window offers it again.
    /// </summary>
    public void Deactivate()
    {
        Save(new ViewerSettings { ServerUrl = Settings.ServerUrl });
        File.Delete(LibraryPath);
        if (Directory.Exists(DocumentsFolder)) Directory.Delete(DocumentsFolder, true);
    }
}

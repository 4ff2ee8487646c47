using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GarnoTra.ZKTecoRelayWorker;

// Caches the last relay config the cloud returned, so the relay can start when the
// connection (or the cloud) is down at boot. The file is encrypted with the
// machine-scope DPAPI, so it can only be read on this machine, and it is only used
// for the relay key it was saved with.
public sealed class RelayConfigCache
{
    // Fixed per-product entropy.
    private static readonly byte[] Entropy = "dradaTor.ZKTecoRelay.relay-config.v1"u8.ToArray();

    private readonly ILogger<RelayConfigCache> _logger;

    public RelayConfigCache(IOptions<RelayWorkerOptions> options, ILogger<RelayConfigCache> logger)
    {
        _logger = logger;
        FilePath = string.IsNullOrWhiteSpace(options.Value.ConfigCacheFilePath)
            ? Path.Combine(DeviceStateStore.DataDirectory, "relay-config.dat")
            : options.Value.ConfigCacheFilePath;
    }

    // Where the file lives.
    public string FilePath { get; }

    // The cached config plus when it was saved, or null when there is none usable.
    public (string Config, DateTimeOffset SavedAtUtc)? Load(string relayKey)
    {
        ArgumentNullException.ThrowIfNull(relayKey);

        // DPAPI exists only on Windows, and Save writes nothing elsewhere, so other platforms
        // never have a cache.
        if (!OperatingSystem.IsWindows() || !File.Exists(FilePath)) return null;

        try
        {
            // Entropy and the machine scope must match Save; changing either makes existing files
            // fail here and be treated as having no cache.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.LocalMachine);
            var cached = JsonSerializer.Deserialize<CachedRelayConfig>(plain);
            // The key is trimmed before hashing, so keys that differ only by surrounding
            // whitespace match. A file holding JSON null is treated the same as a foreign key.
            if (cached is null || !string.Equals(cached.KeyHash, KeyHash(relayKey), StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "The cached relay config in {Path} belongs to another relay key or company - not used.", FilePath);
                return null;
            }

            return (cached.Config, cached.SavedAtUtc);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException
                                       or JsonException)
        {
            _logger.LogWarning(
                "The cached relay config in {Path} could not be read ({Error}) - not used.", FilePath, ex.Message);
            return null;
        }
    }

    // Encrypts and stores the config. Best effort: the relay already has a working
    // config in memory, so a failure here only loses the offline-cache benefit.
    public void Save(string relayKey, string json)
    {
        ArgumentNullException.ThrowIfNull(relayKey);
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            var payload = new CachedRelayConfig(KeyHash(relayKey), DateTimeOffset.UtcNow, json);
            var protectedBytes = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(payload), Entropy, DataProtectionScope.LocalMachine);

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            // Writing to a temp file and then replacing the target means an interrupted save
            // leaves the previous cache whole, so Load never sees a half-written file.
            File.Move(temp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not save the relay config to {Path}: {Error}", FilePath, ex.Message);
        }
    }

    // Removes the cache (maintenance / uninstall). A missing file is fine.
    public void Delete()
    {
        try
        {
            // Deleting a file that does not exist does not throw.
            File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not delete the cached relay config {Path}: {Error}", FilePath, ex.Message);
        }
    }

    // Identifies the relay key the cache belongs to; only the hash goes to disk.
    private static string KeyHash(string relayKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(relayKey.Trim())));

    /// <summary>
    /// Property names are the JSON keys on disk, so renaming one breaks files already saved.
    /// </summary>
    private sealed record CachedRelayConfig(string KeyHash, DateTimeOffset SavedAtUtc, string Config);
}

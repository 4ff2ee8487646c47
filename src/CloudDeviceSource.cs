/*
 * Fetches the relay config for the configured relay key from the HCM server and turns it into a
 * device snapshot. The raw JSON is cached only after it parses; when the request or the parse
 * fails, the cached JSON for that key is used instead. Both paths go through
 * LocalDeviceSource.Snapshot.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace GarnoTra.ZKTecoRelayWorker;

/// Device list + poll interval from the hosted server's relay config for RelayWorker:RelayKey,
/// or from the offline cache when the server can't be reached.
public sealed class CloudDeviceSource : IDeviceSource
{
    private readonly HttpClient _http;
    private readonly RelayConfigCache _cache;
    private readonly IOptions<RelayWorkerOptions> _options;
    private readonly ILogger<CloudDeviceSource> _logger;

    public CloudDeviceSource(HttpClient http, RelayConfigCache cache, IOptions<RelayWorkerOptions> options,
        ILogger<CloudDeviceSource> logger)
    {
        _http = http;
        _cache = cache;
        _options = options;
        _logger = logger;
    }

    public string FixHint => "Fix SerialNumber or IpAddress of the device for this relay on the HCM server.";

    public async Task<DeviceSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        var relayKey = _options.Value.RelayKey;
        RelayWorkerOptions? config;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/relay/config");
            request.Headers.Add("X-Relay-Key", relayKey);
            using var response = await _http.SendAsync(request, cancellationToken);
            // A non-success status such as 401 throws HttpRequestException, which sends control to
            // the cache fallback.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            // Only a config that parses replaces the cached one.
            config = JsonSerializer.Deserialize<RelayWorkerOptions>(json, JsonSerializerOptions.Web)
                ?? throw new JsonException("The relay config is empty.");
            _cache.Save(relayKey, json);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException
                                       && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning("Could not fetch the relay config ({Error}) - using the cached one, if any.", ex.Message);
            var cached = _cache.Load(relayKey)?.Config;
            config = cached is null ? null : JsonSerializer.Deserialize<RelayWorkerOptions>(cached, JsonSerializerOptions.Web);
        }

        // No server config and no cached config give DeviceSnapshot.Empty, which the tests show as
        // no devices and 30 seconds.
        return config is null ? DeviceSnapshot.Empty : LocalDeviceSource.Snapshot(config);
    }
}

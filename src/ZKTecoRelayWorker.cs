using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarnoTra.ZKTecoRelayWorker;

public sealed record DeviceSnapshot(IReadOnlyList<BridgeDeviceOptions> Devices, TimeSpan PollInterval)
{
    public static DeviceSnapshot Empty { get; } = new(Array.Empty<BridgeDeviceOptions>(), TimeSpan.FromSeconds(30));
}

/// Device list + poll interval sourced from appsettings.json (RelayWorker:Devices).
public sealed class LocalDeviceSource : IDeviceSource
{
    private readonly IOptionsMonitor<RelayWorkerOptions> _options;

    public LocalDeviceSource(IOptionsMonitor<RelayWorkerOptions> options)
    {
        _options = options;
    }

    public string FixHint => "Fix SerialNumber or IpAddress under RelayWorker:Devices in appsettings.";

    public Task<DeviceSnapshot> GetAsync(CancellationToken cancellationToken)
        => Task.FromResult(Snapshot(_options.CurrentValue));

    // Enabled devices only, polled at least every 10 s (the cloud's relay config too).
    internal static DeviceSnapshot Snapshot(RelayWorkerOptions o)
    {
        // Copies the filtered list, so a later options reload cannot change a snapshot already
        // handed out.
        var devices = o.Devices.Where(x => x.Enabled).ToList();
        return new DeviceSnapshot(
            new ReadOnlyCollection<BridgeDeviceOptions>(devices),
            TimeSpan.FromSeconds(Math.Max(10, o.DevicePollIntervalSeconds)));
    }
}

/// <summary>
/// Identity constants for the relay bridge agent.
/// </summary>
public static class RelayAgent
{
    /// <summary>Assembly informational version (the single source of the semver, set via the csproj <c>Version</c>), build metadata stripped.</summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>Identifies the agent in outbound HTTP (hosted server's edge rate limiter keys by client IP; this is for logs/support).</summary>
    public static string UserAgent { get; } = "dradaTor-DeviceBridge/" + Version;

    /// <summary>The configured hosted server root (RelayWorker:HcmApiBaseUrl), validated to an http(s) URL.</summary>
    /// <remarks>An empty (never-configured) or relative value must not build a handler-less HttpClient at run time.</remarks>
    public static Uri HcmBaseUri(RelayWorkerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Null is treated as empty so the error message shows '' rather than failing.
        var raw = options.HcmApiBaseUrl?.Trim() ?? string.Empty;
        // The scheme check also rejects absolute non-web URIs such as file: paths.
        if (Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return uri;
        throw new InvalidOperationException(
            $"RelayWorker:HcmApiBaseUrl '{raw}' is not an http(s) URL - run Configure.bat to set the server URL (e.g. https://api-gateway.hcm.example).");
    }

    private static string ReadVersion()
    {
        var assembly = typeof(RelayAgent).Assembly;
        var v = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(v))
            v = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // The SDK may append build metadata (+sourcehash) to the informational version; drop it.
        var plus = v.IndexOf('+', StringComparison.Ordinal);
        // Only a '+' after the first character splits: "1.4.2+abc123" becomes "1.4.2", while a
        // value starting with '+' is returned whole.
        return plus > 0 ? v[..plus] : v;
    }
}

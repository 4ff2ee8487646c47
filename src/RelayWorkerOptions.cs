namespace GarnoTra.ZKTecoRelayWorker;

/// Settings under RelayWorker in appsettings.json; also the shape of the relay config the cloud returns.
public sealed class RelayWorkerOptions
{
    public string? HcmApiBaseUrl { get; set; }
    /// <summary>
    /// Blank selects the local device list; otherwise it is sent as X-Relay-Key to fetch the cloud
    /// config.
    /// </summary>
    public string RelayKey { get; set; } = string.Empty;
    public string? ConfigCacheFilePath { get; set; }
    public int DevicePollIntervalSeconds { get; set; } = 30;
    public List<BridgeDeviceOptions> Devices { get; set; } = new();
}

public sealed class BridgeDeviceOptions
{
    public string SerialNumber { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a device listed without this flag is polled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}

/// Where the relay gets its device list and poll interval from.
public interface IDeviceSource
{
    /// Tells the user where to fix a wrong or missing device.
    string FixHint { get; }

    Task<DeviceSnapshot> GetAsync(CancellationToken cancellationToken);
}

public static class DeviceStateStore
{
    /// Machine-wide folder where the relay keeps its files.
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dradaTor", "ZKTecoRelay");
}

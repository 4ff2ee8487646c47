using Microsoft.Extensions.Options;

namespace GarnoTra.ZKTecoRelayWorker;

/// Names the agent and its server, then lists the devices to poll every interval.
public sealed class RelayWorker : BackgroundService
{
    private readonly IDeviceSource _source;
    private readonly IOptions<RelayWorkerOptions> _options;
    private readonly ILogger<RelayWorker> _logger;

    public RelayWorker(IDeviceSource source, IOptions<RelayWorkerOptions> options, ILogger<RelayWorker> logger)
    {
        _source = source;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A bad server URL throws here, which stops the service with its Configure.bat message.
        _logger.LogInformation("{UserAgent} relaying to {Server}", RelayAgent.UserAgent, RelayAgent.HcmBaseUri(_options.Value));
        while (!stoppingToken.IsCancellationRequested)
        {
            // Stopping cancels a pending fetch or delay, which ends the loop by exception.
            var snapshot = await _source.GetAsync(stoppingToken);
            if (snapshot.Devices.Count == 0)
                _logger.LogWarning("No enabled device to poll. {FixHint}", _source.FixHint);
            foreach (var device in snapshot.Devices)
                _logger.LogInformation("Device {SerialNumber} at {IpAddress}", device.SerialNumber, device.IpAddress);
            // Each snapshot brings its own interval, so a new server config changes the pace on
            // the next cycle.
            await Task.Delay(snapshot.PollInterval, stoppingToken);
        }
    }
}

/*
 * Tests the device sources, the server URL check, the worker's startup failure and the config
 * cache. The cloud tests replace the network with FakeServer and give each run a fresh cache file,
 * so each outcome depends only on the canned response.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace GarnoTra.ZKTecoRelayWorker.Tests;

public class RelayWorkerTests
{
    /// <summary>
    /// A five-second interval with one enabled and one disabled device, shared by the cloud and
    /// cache tests.
    /// </summary>
    private const string Config = """{"devicePollIntervalSeconds": 5, "devices": [{"serialNumber": "A", "enabled": true}, {"serialNumber": "B", "enabled": false}]}""";

    private static RelayConfigCache Cache(string path) =>
        new(Options.Create(new RelayWorkerOptions { ConfigCacheFilePath = path }), NullLogger<RelayConfigCache>.Instance);

    [Fact]
    public async Task LocalSourceGivesEnabledDevicesAtLeastEvery10Seconds()
    {
        var options = new ServiceCollection().Configure<RelayWorkerOptions>(o =>
        {
            o.DevicePollIntervalSeconds = 5;
            o.Devices = [new() { SerialNumber = "A" }, new() { SerialNumber = "B", Enabled = false }];
        }).BuildServiceProvider().GetRequiredService<IOptionsMonitor<RelayWorkerOptions>>();

        var snapshot = await new LocalDeviceSource(options).GetAsync(default);

        Assert.Equal("A", Assert.Single(snapshot.Devices).SerialNumber);
        // The requested 5 seconds is raised to the 10-second minimum.
        Assert.Equal(TimeSpan.FromSeconds(10), snapshot.PollInterval);
    }

    /// <summary>
    /// A good config gives one device at 10 seconds. A JSON null body throws JsonException and a
    /// 401 throws HttpRequestException, and with an empty cache both end in the empty snapshot of
    /// no devices and 30 seconds.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, Config, 1, 10)]
    [InlineData(HttpStatusCode.OK, "null", 0, 30)]
    [InlineData(HttpStatusCode.Unauthorized, Config, 0, 30)]
    public async Task CloudSourceReadsTheRelayConfigForItsKey(HttpStatusCode status, string body, int devices, int seconds)
    {
        var handler = new FakeServer(status, body);
        // A new GUID file name keeps any earlier cached config out of the fallback.
        var source = new CloudDeviceSource(new HttpClient(handler) { BaseAddress = new Uri("http://hcm.test/") },
            Cache(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat")),
            Options.Create(new RelayWorkerOptions { RelayKey = "key-1" }), NullLogger<CloudDeviceSource>.Instance);

        var snapshot = await source.GetAsync(default);

        // The relay key must go out in the X-Relay-Key header even when the server rejects it.
        Assert.Equal(["key-1"], handler.Request!.Headers.GetValues("X-Relay-Key"));
        Assert.Equal(devices, snapshot.Devices.Count);
        Assert.Equal(TimeSpan.FromSeconds(seconds), snapshot.PollInterval);
    }

    /// <summary>
    /// Only absolute http and https URLs pass; empty, relative and ftp ones throw with a
    /// Configure.bat hint.
    /// </summary>
    [Theory]
    [InlineData("https://hcm.example/", true)]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("", false)]
    [InlineData("api/relay", false)]
    [InlineData("ftp://hcm.example/", false)]
    public void HcmBaseUriTakesOnlyHttpUrls(string url, bool valid)
    {
        var options = new RelayWorkerOptions { HcmApiBaseUrl = url };
        if (valid)
            Assert.Equal(new Uri(url), RelayAgent.HcmBaseUri(options));
        else
            Assert.Contains("Configure.bat", Assert.Throws<InvalidOperationException>(() => RelayAgent.HcmBaseUri(options)).Message);
    }

    [Fact]
    public async Task WorkerWithoutServerUrlStopsWithConfigureMessage()
    {
        // The null source is never touched, because HcmBaseUri throws on the unset URL before the
        // loop starts.
        var worker = new RelayWorker(null!, Options.Create(new RelayWorkerOptions()), NullLogger<RelayWorker>.Instance);

        await worker.StartAsync(default);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => worker.ExecuteTask!);
        Assert.Contains("run Configure.bat", error.Message);
    }

    [Fact]
    public void CacheIsKeptOnlyOnWindowsAndDeleteRemovesIt()
    {
        var cache = Cache(Path.GetTempFileName());

        cache.Delete();
        Assert.False(File.Exists(cache.FilePath));

        cache.Save("key-1", Config);
        // Save writes the file only on Windows, and Load then returns the saved JSON; elsewhere
        // nothing is stored.
        Assert.Equal(OperatingSystem.IsWindows(), File.Exists(cache.FilePath));
        Assert.Equal(OperatingSystem.IsWindows() ? Config : null, cache.Load("key-1")?.Config);
        cache.Delete();
    }

    /// <summary>
    /// Records the last request and answers every call with the fixed status and body.
    /// </summary>
    private sealed class FakeServer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }
}

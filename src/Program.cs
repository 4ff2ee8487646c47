/*
 * Hosts RelayWorker as a Windows service and picks its device source by whether
 * RelayWorker:RelayKey is set.
 */
using GarnoTra.ZKTecoRelayWorker;
using Microsoft.Extensions.Options;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.Configure<RelayWorkerOptions>(builder.Configuration.GetSection("RelayWorker"));
builder.Services.AddSingleton<RelayConfigCache>();
// A blank key reads devices from appsettings.json; otherwise a typed HttpClient feeds
// CloudDeviceSource.
if (string.IsNullOrWhiteSpace(builder.Configuration["RelayWorker:RelayKey"]))
    builder.Services.AddSingleton<IDeviceSource, LocalDeviceSource>();
else
    builder.Services.AddHttpClient<IDeviceSource, CloudDeviceSource>((services, http) =>
    {
        // HcmBaseUri throws unless the URL is http or https.
        http.BaseAddress = RelayAgent.HcmBaseUri(services.GetRequiredService<IOptions<RelayWorkerOptions>>().Value);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(RelayAgent.UserAgent);
    });
builder.Services.AddHostedService<RelayWorker>();
builder.Build().Run();

/*
 * Builds the web host: it registers the database settings, the cache, the device and event
 * services and the smart-farm services, then maps each IIndicatorService method to one HTTP
 * endpoint. Entities and query models bind from the JSON body, while ids, interval and flags bind
 * from the query string.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.IndicatorService.Business;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;
using GALREVAN.Mussurana.Business;
using GALREVAN.SFarmService.Business;

var builder = WebApplication.CreateBuilder(args);
// One settings object serves the whole process; the tests give each host its own ConnectionString
// through the host settings.
builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>().GetSection("IndicatorDbSettings").Get<IndicatorDbSettings>()!);
// MemoryCacheService takes IMemoryCache, which this call registers.
builder.Services.AddMemoryCache();
builder.Services.AddSingleton<ICacheService, MemoryCacheService>();
// Registered as a singleton, so DeviceService reads its devices file once, when it is first
// resolved.
builder.Services.AddSingleton<IDeviceService, DeviceService>();
builder.Services.AddSingleton<IEventService, EventService>();
builder.Services.RegisterSmartFarmServices(builder.Configuration);

var app = builder.Build();
app.MapPost("/api/indicators", (IIndicatorService service, IndicatorEntity indicator, Guid? applicationId) => service.CreateAsync(indicator, applicationId));
app.MapPost("/api/indicators/batch", (IIndicatorService service, List<IndicatorEntity> indicators, Guid? applicationId) => service.CreateAsync(indicators, applicationId));
app.MapPost("/api/indicators/job", (IIndicatorService service, List<IndicatorEntity> indicators, int interval, Guid? applicationId) => service.CreateWithJobAsync(indicators, interval, applicationId));
// No applicationId is passed on, so the service gets null here.
app.MapPut("/api/indicators/exceed-threshold", (IIndicatorService service, bool exceedThreshold) => service.SetExceedThreshold(exceedThreshold));
app.MapPost("/api/indicators/filter", (IIndicatorService service, IndicatorQueryModel queryModel) => service.FilterIndicators(queryModel));
app.MapPost("/api/indicators/tracking", (IIndicatorService service, IndicatorQueryModel queryModel) => service.GetTrackingBySite(queryModel));
app.MapGet("/api/indicators/tracking/last", (IIndicatorService service, Guid siteId, Guid? parameterId) => service.GetLastTrackingBySite(siteId, parameterId));
app.Run();

/*
 * Enriches incoming indicator readings with their device's site and name, rates each metadata
 * value against the device's threshold config, stores those limits as text key/value pairs, and
 * then hands the indicators to the base service to persist. The single-entity CreateAsync finds
 * the device by serial and rates the values it is given. The batch CreateAsync finds it by id,
 * replaces each value with a random reading (pushed around Max while the cached SetExceedThreshold
 * flag is true) and raises a notification and an event on hard-limit breaches. CreateWithJobAsync
 * repeats that batch path on a timer inside one minute. GetTrackingBySite reads stored indicators
 * back by parsing the same strings, so formats written at creation must stay parseable there.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.IndicatorService.Business;
using GALREVAN.IndicatorService.Entities;
using GALREVAN.IndicatorService.Business.Configs;
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Mussurana.Business;
using GALREVAN.Mussurana.Entities;
using GALREVAN.Framework.Models;
using GALREVAN.IndicatorService.Business.Models;
using System.Globalization;
using GALREVAN.Mussurana.Models;
using Newtonsoft.Json;

namespace GALREVAN.SFarmService.Business
{
    public class SmartFarmService : IndicatorService.Business.IndicatorService
    {
        private readonly ICacheService _cacheService;
        private readonly DateTimeConverter _dateTimeConverter;
        private readonly IDeviceService _deviceService;
        private readonly IEventService _eventService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// One static client is shared by every instance, so all notification posts reuse it.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        public SmartFarmService(IndicatorDbSettings indicatorDbSettings, IConfiguration configuration, IDeviceService deviceService, IEventService eventService, ICacheService cacheService)
            : base(indicatorDbSettings)
        {
            _deviceService = deviceService;
            _cacheService = cacheService;
            _eventService = eventService;
            _configuration = configuration;
            // TimeZoneId must name a zone the host knows; otherwise FindSystemTimeZoneById throws
            // and the service cannot be constructed.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(configuration["TimeZoneId"]);
            _dateTimeConverter = new DateTimeConverter(timeZoneInfo);
        }

        /// <summary>
        /// Without applicationId the device lookup and rating are skipped entirely, and only Action
        /// and the timestamps are set before saving.
        /// </summary>
        public override async Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null)
        {
            if (applicationId != null)
            {
                // ObjectId is treated here as a device serial; the batch overload instead parses
                // it as a device Guid.
                var getDeviceBySerial = await _deviceService.GetBySerialAsync(applicationId.Value, indicator.ObjectId);
                if (getDeviceBySerial != null)
                {
                    indicator.ModuleId = getDeviceBySerial.SiteId.ToString();
                    indicator.ModuleName = getDeviceBySerial.SiteName;
                    indicator.ObjectName = getDeviceBySerial.Name;
                    if (indicator.MetadataValues.Any())
                    {
                        foreach (var indicatorValue in indicator.MetadataValues)
                        {
                            // Normal is the default, and it stays when no config matches FieldName
                            // or the value lies within the soft band.
                            indicatorValue.FieldValueTexts = ((int)ThresholdStatus.Normal).ToString();

                            var getThresholdConfig = getDeviceBySerial.ThresholdConfigObjs.FirstOrDefault(w => w.ParameterSymbol == indicatorValue.FieldName);

                            if (getThresholdConfig != null)
                            {
                                // Parsed with the current culture; a non-numeric FieldValues
                                // throws and nothing is saved.
                                var indicatorRealValue = decimal.Parse(indicatorValue.FieldValues);

                                indicatorValue.Id = getThresholdConfig.ParameterId;
                                // Hard limits are checked before soft ones. With Min 0,
                                // ThresholdMin 10, ThresholdMax 30 and Max 40: -1 is
                                // BeneathThreshold, 5 is LowThreshold, 20 stays Normal, 35 is
                                // HighThreshold, 45 is ExceedThreshold.
                                if (getThresholdConfig.Min != null)
                                {
                                    if (indicatorRealValue < getThresholdConfig.Min)
                                    {
                                        indicatorValue.FieldValueTexts = ((int)ThresholdStatus.BeneathThreshold).ToString();
                                        // Jumping to End keeps the hard rating from being
                                        // overwritten by the soft-band checks that follow.
                                        goto End;
                                    }
                                }
                                if (indicatorRealValue < getThresholdConfig.ThresholdMin)
                                {
                                    indicatorValue.FieldValueTexts = ((int)ThresholdStatus.LowThreshold).ToString();
                                }
                                else
                                {
                                    if (getThresholdConfig.Max != null)
                                    {
                                        if (indicatorRealValue > getThresholdConfig.Max)
                                        {
                                            indicatorValue.FieldValueTexts = ((int)ThresholdStatus.ExceedThreshold).ToString();
                                            goto End;
                                        }
                                    }
                                    if (indicatorRealValue > getThresholdConfig.ThresholdMax)
                                    {
                                        indicatorValue.FieldValueTexts = ((int)ThresholdStatus.HighThreshold).ToString();
                                    }
                                }
                            End:
                                if (indicatorValue.FieldValueTexts != ((int)ThresholdStatus.Normal).ToString() && indicator.ObjectId == "SN-001124616")
                                {
                                    await SendNotificationAsync("telegram", $"Cảnh báo\nDữ liệu đã vượt ngưỡng\n<b>Tên thiết bị</b>: {indicator.ObjectName}\n<b>Chỉ số</b>: {indicatorValue.FieldValues}");
                                }

                                // Limits are written with plain ToString, so a null Min or Max
                                // becomes empty text; unlike the batch path, no comma-to-dot
                                // replacement is made here.
                                indicatorValue.FieldSelectionValues = [
                                    new MetaKeyValue(){ Key = "MeasurementFrequency", Value = getThresholdConfig.MeasurementFrequency.ToString() },
                                    new MetaKeyValue(){ Key = "Min", Value = getThresholdConfig.Min.ToString() },
                                    new MetaKeyValue(){ Key = "ThresholdMin", Value = getThresholdConfig.ThresholdMin.ToString() },
                                    new MetaKeyValue(){ Key = "ThresholdMax", Value = getThresholdConfig.ThresholdMax.ToString() },
                                    new MetaKeyValue(){ Key = "Max", Value = getThresholdConfig.Max.ToString() },
                                ];
                            }
                        }
                    }
                }
            }
            // These run whether or not a device was found, so every indicator gets UTC timestamps
            // from the configured zone.
            indicator.Action = ActionEvent.Create;
            indicator.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
            indicator.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();

            return await base.CreateAsync(indicator, applicationId);
        }
        /// <summary>
        /// Records an alarm event for the given value rated BeneathThreshold or ExceedThreshold; it
        /// returns quietly when ModuleId or ObjectId is not a Guid.
        /// </summary>
        private async Task CreateEventsAsync(Guid? applicationId, IndicatorEntity indicator, MetadataValue parameterEvent)
        {
            // ModuleId holds the device's SiteId and ObjectId the device id, both set by the batch
            // CreateAsync before this is called.
            Guid.TryParse(indicator.ModuleId, out Guid SiteId);
            Guid.TryParse(indicator.ObjectId, out Guid DeviceId);
            decimal measurementValue = 0;
            if (SiteId == Guid.Empty || DeviceId == Guid.Empty || parameterEvent == null)
            {
                return;
            }

            // An unparsable FieldValues leaves the measurement at 0 instead of throwing.
            decimal.TryParse(parameterEvent.FieldValues, out measurementValue);
            // The event's threshold is the stored Max text, which is empty for a null Max and "0"
            // only when the key is absent.
            var thresholdEvent = parameterEvent.FieldSelectionValues.FirstOrDefault(x => x.Key == "Max");

            var createEventModel = new Event
            {
                Id = Guid.NewGuid(),
                Name = parameterEvent.FieldDisplayName,
                Code = "",
                SiteId = SiteId,
                SiteName = indicator.ModuleName,
                DeviceId = DeviceId,
                DeviceName = indicator.ObjectName,
                MeasurementValue = measurementValue,
                ThresholdEvent = thresholdEvent != null ? thresholdEvent.Value : "0",
                Unit = parameterEvent.FieldName
            };

            // The only caller runs inside the applicationId.HasValue branch, so the null-forgiving
            // Value is reached with a value.
            await _eventService.SaveAsync(applicationId!.Value, createEventModel, indicator.ActorId);
        }

        public override async Task<IList<Guid>> CreateWithJobAsync(IList<IndicatorEntity> indicators, int interval, Guid? applicationId = null)
        {
            var result = new List<Guid>();
            // Integer division sets the batch count: interval 15 gives 4 batches 15 s apart; 7
            // gives 8 (56 s); anything over 60 gives 0 and an empty result; 0 throws
            // DivideByZeroException.
            int nodeNumber = 60 / interval;

            for (int i = 0; i < nodeNumber; i++)
            {
                // The delay comes before each batch, so the first save happens one interval after
                // the call.
                await Task.Delay(TimeSpan.FromSeconds(interval));

                Console.WriteLine($"Job chạy mỗi {interval} giây.");

                // The same entity objects are reused for every batch, so the Id and timestamps are
                // refreshed before each save.
                foreach (var indicator in indicators)
                {
                    indicator.Id = Guid.NewGuid();
                    indicator.CreatedOnDate = _dateTimeConverter.ConvertNowToUtc();
                    indicator.LastModifiedOnDate = _dateTimeConverter.ConvertNowToUtc();
                }

                // Each batch goes through the overriding batch CreateAsync, so fresh random values
                // are generated every time.
                var idIndicators = await CreateAsync(indicators, applicationId);

                // Ids from all batches accumulate; with 4 batches of 3 indicators the result holds
                // 12 ids.
                result.AddRange(idIndicators);
            }

            return result;
        }

        public override async Task SetExceedThreshold(bool exceedThreshold, Guid? applicationId = null)
        {
            // The flag lives in the cache under the key the batch CreateAsync reads per value, so
            // it is shared across service instances using that cache.
            await _cacheService.Set("SetExceedThreshold", exceedThreshold);
        }
        /// <summary>
        /// Simulates readings: each value with a threshold config gets a random number, so incoming
        /// FieldValues are overwritten. Any exception reaches the caller, and nothing is saved.
        /// </summary>
        public override async Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators, Guid? applicationId = null)
        {
            try
            {
                // Without applicationId the indicators reach the base save unchanged.
                if (applicationId.HasValue)
                {
                    foreach (var indicator in indicators)
                    {
                        indicator.Action = ActionEvent.Create;

                        // ObjectId must be a Guid string here; Guid.Parse throws otherwise and the
                        // whole batch fails.
                        var getDeviceById = await _deviceService.GetByIdAsync(Guid.Parse(indicator.ObjectId));
                        if (getDeviceById != null)
                        {
                            // The Id is replaced only for indicators whose device is found; others
                            // keep the Id they arrived with.
                            indicator.Id = Guid.NewGuid();
                            indicator.ModuleId = getDeviceById.SiteId.ToString();
                            indicator.ModuleName = getDeviceById.SiteName;
                            indicator.ObjectName = getDeviceById.Name;
                            if (indicator.MetadataValues.Any())
                            {
                                foreach (var indicatorValue in indicator.MetadataValues)
                                {
                                    indicatorValue.FieldValueTexts = ((int)ThresholdStatus.Normal).ToString();

                                    var getThresholdConfig = getDeviceById.ThresholdConfigObjs.FirstOrDefault(w => w.ParameterSymbol == indicatorValue.FieldName);
                                    if (getThresholdConfig != null)
                                    {
                                        // A new Random is created for every value.
                                        var random = new Random();
                                        // Uniform in [Min, Max); a null Min or Max makes the cast
                                        // throw, which ends the batch.
                                        var randomValue = random.NextDouble() * (double)(getThresholdConfig.Max - getThresholdConfig.Min) + (double)getThresholdConfig.Min;

                                        if (await _cacheService.Get<bool>("SetExceedThreshold"))
                                        {
                                            // In exceed mode the range becomes [0.9·Max, 1.4·Max):
                                            // with Max 40 that is 36 to 56, so about four fifths
                                            // of readings land above 40 and the rest fall between
                                            // 36 and 40.
                                            var minRandomValue = (double)getThresholdConfig.Max * 0.9;
                                            var maxRandomValue = (double)getThresholdConfig.Max * 1.4;
                                            randomValue = random.NextDouble() * (maxRandomValue - minRandomValue) + minRandomValue;
                                        }

                                        // Stored rounded to one decimal with any comma turned into
                                        // a dot, so GetTrackingBySite can parse it with the
                                        // invariant culture.
                                        indicatorValue.FieldValues = ((decimal)Math.Round(randomValue, 1)).ToString().Replace(",", ".");

                                        // Rating uses the unrounded value, so a raw 40.04 is
                                        // stored rounded to one decimal yet still rated
                                        // ExceedThreshold against Max 40.
                                        var indicatorRealValue = (decimal)randomValue;

                                        indicatorValue.Id = getThresholdConfig.ParameterId;
                                        if (getThresholdConfig.Min != null)
                                        {
                                            if (indicatorRealValue < getThresholdConfig.Min)
                                            {
                                                indicatorValue.FieldValueTexts = ((int)ThresholdStatus.BeneathThreshold).ToString();
                                                goto End;
                                            }
                                        }
                                        if (indicatorRealValue < getThresholdConfig.ThresholdMin)
                                        {
                                            indicatorValue.FieldValueTexts = ((int)ThresholdStatus.LowThreshold).ToString();
                                        }
                                        else
                                        {
                                            if (getThresholdConfig.Max != null)
                                            {
                                                if (indicatorRealValue > getThresholdConfig.Max)
                                                {
                                                    indicatorValue.FieldValueTexts = ((int)ThresholdStatus.ExceedThreshold).ToString();
                                                    goto End;
                                                }
                                            }
                                            if (indicatorRealValue > getThresholdConfig.ThresholdMax)
                                            {
                                                indicatorValue.FieldValueTexts = ((int)ThresholdStatus.HighThreshold).ToString();
                                            }
                                        }
                                    End:
                                        indicatorValue.FieldSelectionValues = [
                                            new MetaKeyValue(){ Key = "MeasurementFrequency", Value = getThresholdConfig.MeasurementFrequency.ToString().Replace(",", ".") },
                                            new MetaKeyValue(){ Key = "Min", Value = getThresholdConfig.Min.ToString().Replace(",", ".") },
                                            new MetaKeyValue(){ Key = "ThresholdMin", Value = getThresholdConfig.ThresholdMin.ToString().Replace(",", ".") },
                                            new MetaKeyValue(){ Key = "ThresholdMax", Value = getThresholdConfig.ThresholdMax.ToString().Replace(",", ".") },
                                            new MetaKeyValue(){ Key = "Max", Value = getThresholdConfig.Max.ToString().Replace(",", ".") },
                                        ];
                                        // Only hard-limit ratings raise a notification and an
                                        // event; Low and High ratings are saved without either.
                                        if (indicatorValue.FieldValueTexts == ((int)ThresholdStatus.ExceedThreshold).ToString() || indicatorValue.FieldValueTexts == ((int)ThresholdStatus.BeneathThreshold).ToString())
                                        {
                                            // The task is awaited, so the loop waits for it and
                                            // exceptions from CreateEventsAsync propagate and
                                            // abort the batch.
                                            await Task.Run(async () =>
                                            {
                                                await SendNotificationAsync("telegram", $"Cảnh báo\nDữ liệu đã vượt ngưỡng\n<b>Tên thiết bị</b>: {indicator.ObjectName}\n<b>Chỉ số</b>: {indicatorValue.FieldValues}");
                                                await CreateEventsAsync(applicationId, indicator, indicatorValue);
                                            });
                                        }
                                    }
                                }

                            }
                        }
                    }

                }

                // All indicators are saved, including those whose device was not found and whose
                // values are therefore unrated.
                return await base.CreateAsync(indicators, applicationId);
            }
            catch (Exception)
            {

                throw;
            }
        }

        public override async Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel queryModel)
        {
            return await base.FilterIndicators(queryModel);
        }

        public override async Task<TrackingResponseModel> GetLastTrackingBySite(Guid siteId, Guid? parameterId)
        {
            // The window is one day either side of local now, first page of at most 100
            // indicators.
            var queryModel = new IndicatorQueryModel
            {
                ParameterId = parameterId,
                ModuleId = siteId.ToString(),
                DateFrom = DateTime.Now.AddDays(-1),
                DateTo = DateTime.Now.AddDays(1),
                PageSize = 100,
                CurrentPage = 1
            };
            var last = await GetTrackingBySite(queryModel);
            // The first grouped entry in result order is returned, and it is null when nothing
            // matches.
            return last.FirstOrDefault()!;
        }

        public override async Task<IEnumerable<TrackingResponseModel>> GetTrackingBySite(IndicatorQueryModel queryModel)
        {
            List<TrackingResponseModel> result = [];
            var pagination = await FilterIndicators(queryModel);
            var indicators = pagination.Content;
            // Indicators without metadata values never reach the result.
            if (indicators.Any())
            {
                foreach (var indicator in indicators)
                {
                    var indicatorResponse = new TrackingResponseModel
                    {
                        Id = indicator.Id,
                        SiteId = indicator.ModuleId,
                        SiteName = indicator.ModuleName,
                        TrackedTime = new DateTime(indicator.CreatedOnDate.Year, indicator.CreatedOnDate.Month, indicator.CreatedOnDate.Day, indicator.CreatedOnDate.Hour, indicator.CreatedOnDate.Minute, indicator.CreatedOnDate.Second)
                    };

                    if (indicator.MetadataValues.Any())
                    {
                        indicatorResponse.ListMeasurementResult = new List<MeasurementResultModel>();
                        foreach (var indicatorValue in indicator.MetadataValues)
                        {
                            var measurementResult = new MeasurementResultModel
                            {
                                DeviceName = indicator.ObjectName,
                                DeviceSerial = indicator.ObjectId,
                                ParameterId = indicatorValue.Id.ToString(),
                                ParameterName = indicatorValue.FieldDisplayName,
                                ParameterSymbol = indicatorValue.FieldName,
                                ThresholdStatus = int.Parse(indicatorValue.FieldValueTexts),
                                MeasurementValue = decimal.Parse(indicatorValue.FieldValues, CultureInfo.InvariantCulture),
                            };
                            // Values without stored limits are left out of the list, but their
                            // indicator is still added.
                            if (indicatorValue?.FieldSelectionValues?.Any() == true)
                            {
                                // A config without Min or Max stores it empty; it reads back as null.
                                measurementResult.Min = indicatorValue.FieldSelectionValues.Where(w => w.Key == "Min")?.FirstOrDefault()?.Value is { Length: > 0 } min ? decimal.Parse(min, CultureInfo.InvariantCulture) : null;
                                measurementResult.Max = indicatorValue.FieldSelectionValues.Where(w => w.Key == "Max")?.FirstOrDefault()?.Value is { Length: > 0 } max ? decimal.Parse(max, CultureInfo.InvariantCulture) : null;
                                measurementResult.MeasurementFrequency = decimal.Parse(indicatorValue.FieldSelectionValues.Where(w => w.Key == "MeasurementFrequency")?.FirstOrDefault()?.Value, CultureInfo.InvariantCulture);
                                measurementResult.ThresholdMin = decimal.Parse(indicatorValue.FieldSelectionValues.Where(w => w.Key == "ThresholdMin")?.FirstOrDefault()?.Value, CultureInfo.InvariantCulture);
                                measurementResult.ThresholdMax = decimal.Parse(indicatorValue.FieldSelectionValues.Where(w => w.Key == "ThresholdMax")?.FirstOrDefault()?.Value, CultureInfo.InvariantCulture);

                                // Any other missing key makes decimal.Parse throw.
                                indicatorResponse.ListMeasurementResult.Add(measurementResult);
                            }
                        }

                        result.Add(indicatorResponse);
                    }
                }
            }

            // Entries are merged by site and second: two devices at one site saved at 10:00:05.2
            // and 10:00:05.9 give one entry with both measurement lists. The new Id differs on
            // each call.
            var res = result.GroupBy(g => new
            {
                g.SiteId,
                g.SiteName,
                g.TrackedTime
            }).Select(s => new TrackingResponseModel
            {
                Id = Guid.NewGuid(),
                SiteId = s.Key.SiteId,
                SiteName = s.Key.SiteName,
                TrackedTime = s.Key.TrackedTime,
                ListMeasurementResult = s.SelectMany(x => x.ListMeasurementResult).ToList()
            }).ToList();

            // The parameter filter runs after grouping, so groups whose list becomes empty are
            // still returned.
            if (queryModel.ParameterId.HasValue)
            {
                foreach (var re in res)
                {
                    // Both sides use Guid's default string format, so equal Guids compare equal as
                    // text.
                    re.ListMeasurementResult = re.ListMeasurementResult.Where(w => w.ParameterId == queryModel.ParameterId.ToString()).ToList();
                }
            }
            return res;
        }


        /// <summary>
        /// Posts a JSON body with title and message to the configured NotificationUrl. Network
        /// errors and non-success statuses are caught and only logged, so callers carry on; other
        /// exceptions, such as the TaskCanceledException from a timeout, reach the caller.
        /// </summary>
        public async Task SendNotificationAsync(string title, string message)
        {
            var url = _configuration["NotificationUrl"];
            var content = new StringContent(JsonConvert.SerializeObject(new { title, message }), System.Text.Encoding.UTF8, "application/json");

            try
            {
                HttpResponseMessage response = await client.PostAsync(url, content);
                response.EnsureSuccessStatusCode();
                Console.WriteLine("Notification sent successfully.");
            }
            catch (HttpRequestException e)
            {
                Console.WriteLine("Error sending notification: " + e.Message);
            }
        }
    }

}

/*
 * Drives each endpoint over HTTP and checks what ends up in the database, in the events file or at
 * a notification relay. Start builds a fresh host on every call, with the LiteDB file and the
 * events file placed in _folder. Reading builds an IndicatorEntity with one MetadataValue per
 * (symbol, value) pair, and a null value is left for the service to simulate. Filter, Tracking and
 * Site wrap the POST endpoints and unwrap their JSON, and Limit reads a threshold back from a
 * stored value.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Models;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Each job over HTTP through the program as Program.cs joins it, with the devices of
    /// stubs/devices.json and a database and events file of the test's own.
    /// </summary>
    public class IndicatorJobsTests
    {
        /// <summary>
        /// The application the devices are looked up under; readings posted without it are stored
        /// unnamed and unrated.
        /// </summary>
        const string ApplicationId = "e1903d1c-2996-43f2-ba1b-c002d0b7d4fe";
        /// <summary>
        /// The site both devices belong to; Site filters on it as ModuleId, and every saved event
        /// must carry it.
        /// </summary>
        const string SiteId = "62864a81-2f79-437e-90ae-cb0fa2fb2d60";
        /// <summary>
        /// Device ids, sent as ObjectId in batch and job readings, which are matched by id rather
        /// than by serial.
        /// </summary>
        const string Device1Id = "64b0d49c-c1ac-4cbd-97db-88c73ffc636b";
        const string Device2Id = "7b7914a4-94b3-4767-a2b8-13930d15193c";
        /// <summary>
        /// The parameter id that a °C value's MetadataValue.Id becomes, and the ParameterId that
        /// tracking can be narrowed to.
        /// </summary>
        const string TemperatureId = "76c09f1e-c230-4b36-83d3-f36fafa05a0d";

        /// <summary>
        /// Created per class instance, and xUnit builds a new instance for each test, so every test
        /// gets its own folder.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        HttpClient Start(string? notificationUrl = null)
        {
            return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            {
                // The service caches one LiteDatabase per connection string for the whole process,
                // so a path inside this test's folder keeps tests from sharing data.
                builder.UseSetting("IndicatorDbSettings:ConnectionString", Path.Combine(_folder, "indicators.db"));
                builder.UseSetting("EventsFile", Path.Combine(_folder, "events.jsonl"));
                if (notificationUrl != null)
                    builder.UseSetting("NotificationUrl", notificationUrl);
            }).CreateClient();
        }

        /// <summary>
        /// FieldName and FieldDisplayName both take the symbol; the exceed test matches events
        /// against FieldDisplayName.
        /// </summary>
        static IndicatorEntity Reading(string objectId, params (string Symbol, string? Value)[] values)
        {
            return new IndicatorEntity
            {
                ObjectId = objectId,
                MetadataValues = values.Select(v => new MetadataValue { FieldName = v.Symbol, FieldDisplayName = v.Symbol, FieldValues = v.Value }).ToList()
            };
        }

        static IndicatorEntity[] BothDevices()
        {
            // Four null values over two devices, which is why the batch test expects four stored
            // values.
            return [Reading(Device1Id, ("°C", null), ("%", null)), Reading(Device2Id, ("°C", null), ("pH", null))];
        }

        static async Task<List<IndicatorEntity>> Filter(HttpClient client, IndicatorQueryModel query)
        {
            var response = await client.PostAsJsonAsync("/api/indicators/filter", query);
            return (await response.Content.ReadFromJsonAsync<Pagination<IndicatorEntity>>())!.Content.ToList();
        }

        static async Task<List<TrackingResponseModel>> Tracking(HttpClient client, IndicatorQueryModel query)
        {
            var response = await client.PostAsJsonAsync("/api/indicators/tracking", query);
            return (await response.Content.ReadFromJsonAsync<List<TrackingResponseModel>>())!;
        }

        static Task<List<IndicatorEntity>> Site(HttpClient client, string siteId = SiteId)
        {
            // A page of 100 starting from page 1 holds more than any test stores, so it returns
            // all of the site's readings, newest first.
            return Filter(client, new IndicatorQueryModel { ModuleId = siteId, PageSize = 100, CurrentPage = 1 });
        }

        [Fact]
        public async Task RatesAReadingOfAKnownDevice()
        {
            var client = Start();
            var response = await client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}", Reading("SN-001124617", ("°C", "20")));
            var id = await response.Content.ReadFromJsonAsync<Guid>();

            var stored = Assert.Single(await Site(client));
            Assert.Equal(id, stored.Id);
            Assert.Equal(("Greenhouse A", "Greenhouse sensor 2"), (stored.ModuleName, stored.ObjectName));
            // The reading is posted with no CreatedOnDate, so a value within the last minute shows
            // that the service stamped it.
            Assert.InRange(stored.CreatedOnDate.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            var value = Assert.Single(stored.MetadataValues);
            // The value's empty Id comes back as the temperature parameter's id.
            Assert.Equal(Guid.Parse(TemperatureId), value.Id);
            // 20 lies between ThresholdMin 10 and ThresholdMax 30, so it rates Normal, which is
            // stored as "0".
            Assert.Equal("0", value.FieldValueTexts);
            // The last four of these match the °C Min 0, ThresholdMin 10, ThresholdMax 30 and Max
            // 40 noted in the next test.
            Assert.Equal(["10", "0", "10", "30", "40"], value.FieldSelectionValues.Select(x => x.Value));
        }

        [Fact]
        public async Task StoresAReadingAsSentWithoutApplicationOrKnownSerial()
        {
            var client = Start();
            var withoutApplication = Reading("SN-001124617", ("°C", "41"));
            var unknownSerial = Reading("SN-404", ("°C", "41"));
            // A module id of their own, which is stored as sent, keeps both readings out of
            // SiteId's results.
            withoutApplication.ModuleId = unknownSerial.ModuleId = "elsewhere";
            await client.PostAsJsonAsync("/api/indicators", withoutApplication);
            await client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}", unknownSerial);

            var stored = await Site(client, "elsewhere");
            Assert.Equal(2, stored.Count);
            // Neither a lookup without an application nor an unknown serial names the reading or
            // rates its value.
            Assert.All(stored, x => Assert.Null(x.ObjectName));
            Assert.All(stored, x => Assert.Null(x.MetadataValues.Single().FieldValueTexts));
        }

        [Fact]
        public async Task RatesEachValueAgainstItsThresholds()
        {
            // °C has Min 0, ThresholdMin 10, ThresholdMax 30, Max 40; "lux" has no config.
            var client = Start();
            await client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}",
                Reading("SN-001124617", ("°C", "-1"), ("°C", "5"), ("°C", "20"), ("°C", "35"), ("°C", "41"), ("lux", "41")));

            var values = Assert.Single(await Site(client)).MetadataValues;
            // Traced in order: -1 is under Min, 5 lies between Min and ThresholdMin, 20 lies
            // inside the thresholds, 35 lies between ThresholdMax and Max, and 41 is over Max; lux
            // 41 has no config and so still rates Normal.
            Assert.Equal(
                [ThresholdStatus.BeneathThreshold, ThresholdStatus.LowThreshold, ThresholdStatus.Normal, ThresholdStatus.HighThreshold, ThresholdStatus.ExceedThreshold, ThresholdStatus.Normal],
                values.Select(x => (ThresholdStatus)int.Parse(x.FieldValueTexts!)));
            // The unconfigured value also gets no thresholds copied into it.
            Assert.Empty(values.Last().FieldSelectionValues);
        }

        [Fact]
        public async Task SimulatesABatchWithinEachConfigsRange()
        {
            var client = Start();
            var response = await client.PostAsJsonAsync($"/api/indicators/batch?applicationId={ApplicationId}", BothDevices());
            Assert.Equal(2, (await response.Content.ReadFromJsonAsync<List<Guid>>())!.Count);

            var values = (await Site(client)).SelectMany(x => x.MetadataValues).ToList();
            Assert.Equal(4, values.Count);
            // Each null was filled with a value inside its own config's Min..Max, as copied into
            // FieldSelectionValues.
            Assert.All(values, x => Assert.InRange(decimal.Parse(x.FieldValues!), Limit(x, "Min"), Limit(x, "Max")));
            // Values that stay within Max never exceed, so no event is appended and the file is
            // never created.
            Assert.False(File.Exists(Path.Combine(_folder, "events.jsonl")));

            // Batch readings are looked up by device id, so a serial here makes the request fail.
            response = await client.PostAsJsonAsync($"/api/indicators/batch?applicationId={ApplicationId}", new[] { Reading("SN-001124617", ("°C", null)) });
            Assert.False(response.IsSuccessStatusCode);
        }

        [Fact]
        public async Task ExceedModeSimulatesAroundMaxAndSavesAnEventForEachBreach()
        {
            var client = Start();
            // Switches this host's simulation to exceed mode before the batch is posted.
            await client.PutAsync("/api/indicators/exceed-threshold?exceedThreshold=true", null);
            // Device1 repeats °C and %, which gives six values and lets the same parameter breach
            // more than once.
            await client.PostAsJsonAsync($"/api/indicators/batch?applicationId={ApplicationId}", new[] { Reading(Device1Id, ("°C", null), ("%", null), ("°C", null), ("%", null)), Reading(Device2Id, ("°C", null), ("pH", null)) });

            var values = (await Site(client)).SelectMany(x => x.MetadataValues).ToList();
            Assert.Equal(6, values.Count);
            // For Max 40 the range is 36 to 56; only values rated "4", which are over Max, count
            // as breaches.
            Assert.All(values, x => Assert.InRange(decimal.Parse(x.FieldValues!), Limit(x, "Max") * 0.9m, Limit(x, "Max") * 1.4m));
            var breaches = values.Where(x => x.FieldValueTexts == "4").Select(x => (x.FieldDisplayName, decimal.Parse(x.FieldValues!)));
            // The file exists only once an event has been appended, so a run without any breach
            // expects no events.
            var events = File.Exists(Path.Combine(_folder, "events.jsonl")) ? File.ReadAllLines(Path.Combine(_folder, "events.jsonl")).Select(JObject.Parse).ToList() : [];
            // Events are compared as sorted (name, value) pairs, one per breaching value;
            // Newtonsoft writes Event properties under their C# names, hence "Name".
            Assert.Equal(breaches.Order(), events.Select(x => ((string?)x["Name"], (decimal)x["MeasurementValue"]!)).Order());
            Assert.All(events, x => Assert.Equal(SiteId, x["SiteId"]!.ToString()));
        }

        [Fact]
        public async Task JobStoresSixtyDividedByIntervalBatchesIntervalSecondsApart()
        {
            var client = Start();
            var batch = new[] { Reading(Device2Id, ("°C", null)) };
            var replay = Reading("SN-404", ("°C", "20"));
            replay.ModuleId = "elsewhere";
            // interval=30 gives 60 / 30 = 2 batches, the second 30 seconds after the first, so the
            // call takes at least a minute.
            var started = DateTime.UtcNow;
            // Not awaited, so a second job for another module, posted without an application, runs
            // alongside this one; its two ids are checked at the end.
            var replaying = client.PostAsJsonAsync("/api/indicators/job?interval=30", new[] { replay });
            var response = await client.PostAsJsonAsync($"/api/indicators/job?interval=30&applicationId={ApplicationId}", batch);
            var ids = await response.Content.ReadFromJsonAsync<List<Guid>>();

            Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(60));
            Assert.Equal(2, ids!.Distinct().Count());
            var stored = await Site(client);
            Assert.Equal(2, stored.Count);
            // Site returns newest first; checking 29 rather than 30 seconds leaves slack for
            // timing.
            Assert.True(stored[0].CreatedOnDate - stored[1].CreatedOnDate >= TimeSpan.FromSeconds(29));
            Assert.Equal(2, (await (await replaying).Content.ReadFromJsonAsync<List<Guid>>())!.Distinct().Count());

            // 60 / 61 is 0 in integer division, so no batch is stored and no ids come back.
            response = await client.PostAsJsonAsync($"/api/indicators/job?interval=61&applicationId={ApplicationId}", batch);
            Assert.Empty((await response.Content.ReadFromJsonAsync<List<Guid>>())!);
        }

        [Fact]
        public async Task FiltersASitesReadingsInAWindowNewestFirstByPage()
        {
            var client = Start();
            var ids = new List<Guid>();
            foreach (var value in new[] { "11", "12", "13" })
            {
                var response = await client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}", Reading("SN-001124617", ("°C", value)));
                ids.Add(await response.Content.ReadFromJsonAsync<Guid>());
                // The pause keeps the three CreatedOnDate values apart, which fixes the
                // newest-first order.
                await Task.Delay(20);
            }
            // A reading for another module must not appear in SiteId's pages.
            await client.PostAsJsonAsync("/api/indicators", new IndicatorEntity { ObjectId = "SN-404", ModuleId = "elsewhere" });

            var query = new IndicatorQueryModel { ModuleId = SiteId, DateFrom = DateTime.UtcNow.AddHours(-1), DateTo = DateTime.UtcNow.AddHours(1), PageSize = 2, CurrentPage = 1 };
            // Page 1 skips (1 - 1) * 2 = 0 readings and takes the two newest.
            Assert.Equal([ids[2], ids[1]], (await Filter(client, query)).Select(x => x.Id));
            query.CurrentPage = 2;
            // Page 2 skips (2 - 1) * 2 = 2 readings, which leaves only the oldest.
            Assert.Equal([ids[0]], (await Filter(client, query)).Select(x => x.Id));
            query.DateTo = DateTime.UtcNow.AddMinutes(-10);
            // A window that ended ten minutes ago holds none of the readings.
            Assert.Empty(await Filter(client, query));
        }

        [Fact]
        public async Task TracksASitesReadingsPerSecondAcrossDevices()
        {
            var client = Start();
            var readings = BothDevices();
            // Giving both readings the same CreatedOnDate puts them in one tracked second, and so
            // in one group.
            foreach (var reading in readings)
                reading.CreatedOnDate = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            await client.PostAsJsonAsync($"/api/indicators/batch?applicationId={ApplicationId}", readings);

            var query = new IndicatorQueryModel { ModuleId = SiteId, PageSize = 100, CurrentPage = 1 };
            var group = Assert.Single(await Tracking(client, query));
            // Each device gives one result per value, so each name appears twice.
            Assert.Equal(["Greenhouse sensor 1", "Greenhouse sensor 1", "Greenhouse sensor 2", "Greenhouse sensor 2"], group.ListMeasurementResult.Select(x => x.DeviceName).Order());

            // Narrowing to the temperature parameter keeps one °C result per device.
            query.ParameterId = Guid.Parse(TemperatureId);
            group = Assert.Single(await Tracking(client, query));
            Assert.Equal(["°C", "°C"], group.ListMeasurementResult.Select(x => x.ParameterSymbol));
        }

        [Fact]
        public async Task LastTrackingIsTheNewestGroupWithinADay()
        {
            var client = Start();
            var old = Reading(Device2Id, ("°C", null));
            // The reading is two days old, outside the day the last-tracking lookup covers, so the
            // endpoint answers with JSON null.
            old.CreatedOnDate = DateTime.UtcNow.AddDays(-2);
            await client.PostAsJsonAsync($"/api/indicators/batch?applicationId={ApplicationId}", new[] { old });
            Assert.Equal("null", await client.GetStringAsync($"/api/indicators/tracking/last?siteId={SiteId}"));

            // EC has neither Min nor Max.
            await client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}", Reading("SN-001124617", ("°C", "20"), ("EC", "2")));
            var last = await client.GetFromJsonAsync<TrackingResponseModel>($"/api/indicators/tracking/last?siteId={SiteId}");
            // Min and Max come from the matching config; the newest group holds only this reading
            // and leaves out the older one.
            Assert.Equal([(20m, 0m, 40m), (2m, null, null)], last!.ListMeasurementResult.Select(x => (x.MeasurementValue, x.Min, x.Max)));
        }

        [Fact]
        public async Task AReadingOfTheWatchedDeviceOverItsThresholdNotifies()
        {
            // Binding port 0 lets the OS pick a free port, which is then released for the
            // HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var relay = new HttpListener();
            relay.Prefixes.Add($"http://127.0.0.1:{port}/");
            relay.Start();
            // Points NotificationUrl at this listener, so the service's notification arrives here.
            var client = Start($"http://127.0.0.1:{port}/send-notification");

            // Not awaited yet, so the relay can receive the notification while the post is still
            // running.
            var posting = client.PostAsJsonAsync($"/api/indicators?applicationId={ApplicationId}", Reading("SN-001124616", ("°C", "41")));
            // The 30-second limit turns a notification that never arrives into a failure rather
            // than a hang.
            var context = await relay.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var body = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            // Answering the relay request first lets the service's notification call finish, and
            // with it any post that waits on that call.
            context.Response.Close();
            await posting;

            Assert.Equal("/send-notification", context.Request.Url!.AbsolutePath);
            Assert.Contains("Greenhouse sensor 1", body["message"]!.ToString());
            Assert.Contains("41", body["message"]!.ToString());
        }

        /// <summary>
        /// Reads the threshold stored under key, such as Min or Max; Single throws if that key is
        /// absent or repeated.
        /// </summary>
        static decimal Limit(MetadataValue value, string key)
        {
            return decimal.Parse(value.FieldSelectionValues.Single(x => x.Key == key).Value!);
        }
    }
}

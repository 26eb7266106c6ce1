// Stand-in for the event service, which can't be had here: appends each event as one JSON line
// to the file that the setting EventsFile names.
using GALREVAN.Mussurana.Entities;
using Newtonsoft.Json;

namespace GALREVAN.Mussurana.Business
{
    public interface IEventService
    {
        Task SaveAsync(Guid applicationId, Event @event, Guid actorId);
    }

    public class EventService(IConfiguration configuration, IHostEnvironment environment) : IEventService
    {
        private readonly string _eventsFile = Path.Combine(environment.ContentRootPath, configuration["EventsFile"]!);

        public Task SaveAsync(Guid applicationId, Event @event, Guid actorId)
        {
            return File.AppendAllTextAsync(_eventsFile, JsonConvert.SerializeObject(@event) + Environment.NewLine);
        }
    }
}

namespace GALREVAN.Mussurana.Entities
{
    public class Event
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public Guid SiteId { get; set; }
        public string? SiteName { get; set; }
        public Guid DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public decimal MeasurementValue { get; set; }
        public string? ThresholdEvent { get; set; }
        public string? Unit { get; set; }
    }
}

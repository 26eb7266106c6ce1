// Stand-in for the device service, which can't be had here: reads the devices from the JSON
// file that the setting DevicesFile names.
using GALREVAN.Mussurana.Models;
using Newtonsoft.Json;

namespace GALREVAN.Mussurana.Business
{
    public interface IDeviceService
    {
        Task<DeviceModel?> GetBySerialAsync(Guid applicationId, string serial);
        Task<DeviceModel?> GetByIdAsync(Guid id);
    }

    public class DeviceService(IConfiguration configuration, IHostEnvironment environment) : IDeviceService
    {
        private readonly List<DeviceModel> _devices = JsonConvert.DeserializeObject<List<DeviceModel>>(
            File.ReadAllText(Path.Combine(environment.ContentRootPath, configuration["DevicesFile"]!)))!;

        public Task<DeviceModel?> GetBySerialAsync(Guid applicationId, string serial)
        {
            return Task.FromResult(_devices.FirstOrDefault(x => x.ApplicationId == applicationId && x.Serial == serial));
        }

        public Task<DeviceModel?> GetByIdAsync(Guid id)
        {
            return Task.FromResult(_devices.FirstOrDefault(x => x.Id == id));
        }
    }
}

namespace GALREVAN.Mussurana.Models
{
    public class DeviceModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Serial { get; set; }
        public string? Name { get; set; }
        public Guid SiteId { get; set; }
        public string? SiteName { get; set; }
        public List<ThresholdConfigObj> ThresholdConfigObjs { get; set; } = [];
    }

    public class ThresholdConfigObj
    {
        public Guid ParameterId { get; set; }
        public string? ParameterSymbol { get; set; }
        public decimal? Min { get; set; }
        public decimal ThresholdMin { get; set; }
        public decimal ThresholdMax { get; set; }
        public decimal? Max { get; set; }
        public decimal MeasurementFrequency { get; set; }
    }
}

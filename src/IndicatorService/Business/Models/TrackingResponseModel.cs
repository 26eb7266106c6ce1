namespace GALREVAN.IndicatorService.Business.Models
{
    /// <summary>
    /// A site's readings at one tracked second.
    /// </summary>
    public class TrackingResponseModel
    {
        public Guid Id { get; set; }
        public string? SiteId { get; set; }
        public string? SiteName { get; set; }
        public DateTime TrackedTime { get; set; }
        public List<MeasurementResultModel> ListMeasurementResult { get; set; } = [];
    }
}

using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.IndicatorService.Entities
{
    /// <summary>
    /// One stored reading: the device (ObjectId, its serial or id), the site it belongs to
    /// (ModuleId) and one metadata value per measured parameter.
    /// </summary>
    public class IndicatorEntity
    {
        public Guid Id { get; set; }
        public string ObjectId { get; set; } = "";
        public string? ObjectName { get; set; }
        public string? ModuleId { get; set; }
        public string? ModuleName { get; set; }
        public Guid ActorId { get; set; }
        public ActionEvent Action { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public List<MetadataValue> MetadataValues { get; set; } = [];
    }
}

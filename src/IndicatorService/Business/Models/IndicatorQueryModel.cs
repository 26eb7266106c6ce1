/*
 * FilterIndicators matches ModuleId exactly, keeps DateFrom..DateTo inclusive and skips
 * (CurrentPage - 1) * PageSize readings.
 */
namespace GALREVAN.IndicatorService.Business.Models
{
    public class IndicatorQueryModel
    {
        public string? ModuleId { get; set; }
        public Guid? ParameterId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int PageSize { get; set; }
        public int CurrentPage { get; set; }
    }
}

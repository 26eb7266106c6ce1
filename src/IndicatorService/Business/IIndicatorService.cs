/*
 * Contract behind every endpoint in Program.cs: it stores one reading, a batch or a timed job,
 * switches exceed mode, filters stored readings and builds per-site tracking.
 */
using GALREVAN.Framework.Models;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;

namespace GALREVAN.IndicatorService.Business
{
    public interface IIndicatorService
    {
        Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null);
        Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators, Guid? applicationId = null);
        /// <summary>
        /// interval is in seconds, as the job test's readings stored 30 seconds apart for interval
        /// 30 show.
        /// </summary>
        Task<IList<Guid>> CreateWithJobAsync(IList<IndicatorEntity> indicators, int interval, Guid? applicationId = null);
        /// <summary>
        /// Program.cs calls this without an applicationId.
        /// </summary>
        Task SetExceedThreshold(bool exceedThreshold, Guid? applicationId = null);
        Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel queryModel);
        Task<IEnumerable<TrackingResponseModel>> GetTrackingBySite(IndicatorQueryModel queryModel);
        Task<TrackingResponseModel> GetLastTrackingBySite(Guid siteId, Guid? parameterId);
    }
}

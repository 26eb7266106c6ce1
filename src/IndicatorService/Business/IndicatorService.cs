using System.Collections.Concurrent;
using GALREVAN.Framework.Models;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.IndicatorService.Business.Models;
using GALREVAN.IndicatorService.Entities;
using LiteDB;

namespace GALREVAN.IndicatorService.Business
{
    /// <summary>
    /// Stores and reads indicators in a LiteDB collection; the rating and tracking are left to the
    /// product's own service.
    /// </summary>
    public abstract class IndicatorService : IIndicatorService
    {
        /// <summary>
        /// One database per connection string, shared by every scoped instance, since direct mode
        /// wants one instance a file.
        /// </summary>
        static readonly ConcurrentDictionary<string, LiteDatabase> databases = new();
        private readonly ILiteCollection<IndicatorEntity> _indicators;

        protected IndicatorService(IndicatorDbSettings indicatorDbSettings)
        {
            var database = databases.GetOrAdd(indicatorDbSettings.ConnectionString, connectionString => new LiteDatabase(connectionString));
            _indicators = database.GetCollection<IndicatorEntity>(indicatorDbSettings.CollectionName);
        }

        /// <summary>
        /// Inserts the indicator; an empty Id gets a new one.
        /// </summary>
        public virtual Task<Guid> CreateAsync(IndicatorEntity indicator, Guid? applicationId = null)
        {
            return Task.FromResult(_indicators.Insert(indicator).AsGuid);
        }

        public virtual Task<IList<Guid>> CreateAsync(IList<IndicatorEntity> indicators, Guid? applicationId = null)
        {
            _indicators.InsertBulk(indicators);
            return Task.FromResult<IList<Guid>>(indicators.Select(x => x.Id).ToList());
        }

        /// <summary>
        /// Keeps the site (ModuleId) and the DateFrom..DateTo window where given, newest first, one
        /// page of PageSize from CurrentPage 1 on.
        /// </summary>
        public virtual Task<Pagination<IndicatorEntity>> FilterIndicators(IndicatorQueryModel queryModel)
        {
            var moduleId = queryModel.ModuleId;
            var dateFrom = queryModel.DateFrom;
            var dateTo = queryModel.DateTo;
            var query = _indicators.Query();
            if (moduleId != null)
                query = query.Where(x => x.ModuleId == moduleId);
            if (dateFrom.HasValue)
                query = query.Where(x => x.CreatedOnDate >= dateFrom.Value);
            if (dateTo.HasValue)
                query = query.Where(x => x.CreatedOnDate <= dateTo.Value);
            var content = query.OrderByDescending(x => x.CreatedOnDate)
                .Skip((queryModel.CurrentPage - 1) * queryModel.PageSize)
                .Limit(queryModel.PageSize)
                .ToList();
            return Task.FromResult(new Pagination<IndicatorEntity> { Content = content });
        }

        public abstract Task<IList<Guid>> CreateWithJobAsync(IList<IndicatorEntity> indicators, int interval, Guid? applicationId = null);
        public abstract Task SetExceedThreshold(bool exceedThreshold, Guid? applicationId = null);
        public abstract Task<IEnumerable<TrackingResponseModel>> GetTrackingBySite(IndicatorQueryModel queryModel);
        public abstract Task<TrackingResponseModel> GetLastTrackingBySite(Guid siteId, Guid? parameterId);
    }
}

/*
 * Registers SmartFarmService as the scoped IIndicatorService, so each dependency-injection scope
 * gets its own instance; the configuration argument is not read.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using GALREVAN.IndicatorService.Business;

namespace GALREVAN.SFarmService.Business
{
    public static class SmartFarmServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSmartFarmServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IIndicatorService, SmartFarmService>();
            return services;
        }
    }
}

/*
 * Registers SmartFarmService as the single shared implementation of the indicator service
 * interface, so anyone resolving that interface gets the threshold-labelling create path.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.IndicatorService.Business.Configs;
using GALREVAN.Mussurana.Business;


namespace GALREVAN.SmartFarmService.Business
{
    public static class SmartFarmServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSmartFarmServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<global::GALREVAN.IndicatorService.Business.IIndicatorService, SmartFarmService>();
            return services;
        }
    }
}

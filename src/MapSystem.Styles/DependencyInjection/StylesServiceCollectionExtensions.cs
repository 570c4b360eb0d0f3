/*
 * Registers the SLD converter, the style service and the INSPIRE style library as singletons, and
 * returns the same collection so further registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using MapSystem.Styles.Inspire;
using MapSystem.Styles.Sld;

namespace MapSystem.Styles.DependencyInjection
{
    public static class StylesServiceCollectionExtensions
    {
        public static IServiceCollection AddMapSystemStyles(this IServiceCollection services)
        {
            services.AddSingleton<IStyleConverter, SldStyleConverter>();
            services.AddSingleton<IStyleService, StyleService>();
            services.AddSingleton<InspireStyleLibrary>();
            return services;
        }
    }
}

using ZENRATOR.Qlm.Contracts.Providers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ZENRATOR.Qlm.PublicClient.Wmi.DependencyInjection
{
    /// <summary>
    /// Opt-in registration for the WMI-derived computer identity.
    /// <para>
    /// It REPLACES any existing <c>IComputerIdProvider</c> registration with <see cref="WmiComputerIdProvider"/>
    /// as a singleton.
    /// </para>
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddZenratorQlmPublicClientWmiComputerIdProvider(this IServiceCollection services)
        {
            if (services == null)
            {
                throw new System.ArgumentNullException(nameof(services));
            }

            // Replace swaps out an existing IComputerIdProvider descriptor, or adds one if there
            // is none. The singleton lifetime lets every consumer share one cached id.
            services.Replace(ServiceDescriptor.Singleton<IComputerIdProvider, WmiComputerIdProvider>());

            return services;
        }
    }
}

using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PercoIntegration.Configuration;
using PercoIntegration.Services;

namespace PercoIntegration
{
	/// <summary>
	/// Конфигурация для WEB API
	/// </summary>
	public class Startup
	{
		/// <summary>
		/// Инициализация сервисов для WEB API
		/// </summary>
		/// <param name="services">Коллекция сервисов</param>
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IConfigurationManager, AppConfiguration>();
			// Both interfaces resolve to the same AppConfiguration instance, so changes through
			// the manager are seen by readers.
			services.AddSingleton<IConfigurationProvider>(x => x.GetService<IConfigurationManager>());

			// Endpoint routing is off so UseMvc below can be used.
			services.AddMvc(options => { options.EnableEndpointRouting = false; });
			services.AddSingleton<IPercoIntegrationService, PercoIntegrationService>();
			services.AddSingleton<IAnalyticsHttpService, AnalyticsHttpService>();
		}

		/// <summary>
		/// Инициализация WEB API
		/// </summary>
		/// <param name="app">Application Builder</param>
		public void Configure(IApplicationBuilder app)
		{
			// Resolving here creates these singletons at startup instead of on the first request.
			app.ApplicationServices.GetService<IConfigurationManager>();
			app.ApplicationServices.GetService<IPercoIntegrationService>();
			
			app.UseMvc();
		}
	}
}

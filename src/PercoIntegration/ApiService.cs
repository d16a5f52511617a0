/*
 * Hosts the web API on Kestrel. Build creates the host from environment-variable configuration,
 * the caller's logging setup and the Startup class, then runs it and blocks until the host shuts
 * down. The listening port is read from the configuration provider registered in the host's own
 * service container. GetService throws InvalidOperationException while _host is still null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PercoIntegration.Configuration;
using PercoIntegration.Services;

using IConfigurationProvider = PercoIntegration.Configuration.IConfigurationProvider;

namespace PercoIntegration
{
	/// <inheritdoc />
	public class ApiService : IApi
	{
		private IWebHost _host;
		private readonly Action<ILoggingBuilder> _configureLogging;
		/// <summary>
		/// Resolved on each read through GetService, so the port reflects the provider's current
		/// configuration.
		/// </summary>
		private int WebPort => GetService<IConfigurationProvider>().CurrentConfiguration.WebApiPort;

		private T GetService<T>() => _host == null
			? throw new InvalidOperationException("You should call Build() first!")
			: _host.Services.GetService<T>();

		/// <summary>
		/// Инициализировать службу WEB
		/// </summary>
		/// <param name="configureLogging">Настройки логирования</param>
		public ApiService([NotNull] Action<ILoggingBuilder> configureLogging)
		{
			_configureLogging = configureLogging ?? throw new ArgumentNullException(nameof(configureLogging));
		}

		/// <inheritdoc />
		public void Build()
		{
			_host = CreateHostBuilder().Build();
			// Run blocks the calling thread until the host stops, so Build does not return while
			// the API is serving.
			_host.Run();
		}

		private IWebHostBuilder CreateHostBuilder()
		{
			// Only environment variables feed this configuration; the base path is the process's
			// current directory.
			var config = new ConfigurationBuilder().SetBasePath(System.IO.Directory.GetCurrentDirectory()).AddEnvironmentVariables().Build();
			return new WebHostBuilder()
				.UseConfiguration(config)
				.ConfigureLogging(_configureLogging)
				.UseKestrel(opts => opts.UseSystemd())
				.ConfigureKestrel(kestrel => { kestrel.ListenAnyIP(WebPort); })
				.UseStartup<Startup>();
		}
	}
}

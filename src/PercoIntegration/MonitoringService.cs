using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PercoIntegration;
using Serilog;
using Topshelf.Runtime;

namespace PercoIntegration
{
	/// <summary>
	/// Основной сервис мониторинга
	/// </summary>
	internal class MonitoringService : SingleInstanceApplication
	{
		// ReSharper disable once InconsistentNaming
		private static readonly Guid AppGuid = new Guid("66BFD03B-B81C-4562-AEE4-4662C97972B1");
		
		/// <summary>
		/// Cancelled on stop, though no task shown observes the token.
		/// </summary>
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();

		/// <summary>
		/// Инициализировать мьютекс, чтобы была возможность запускать только одну копию службы
		/// </summary>
		public MonitoringService()
			: base(AppGuid)
		{
		}

		/// <summary>
		/// Инициализировать мьютекс, чтобы была возможность запускать только одну копию службы
		/// </summary>
		public MonitoringService(HostSettings parameters)
			: this()
		{
		}

		/// <summary>
		/// Reads appsettings.json from the working directory; a missing file throws when logging is
		/// built.
		/// </summary>
		private static void InitLogging(ILoggingBuilder builder)
		{
			var configuration = new ConfigurationBuilder()
				.AddJsonFile("appsettings.json")
				.Build();

			var log = new LoggerConfiguration()
				.WriteTo.Console()
				.ReadFrom.Configuration(configuration)
				.CreateLogger();

			builder.AddSerilog(log);
		}

		/// <summary>
		/// Запуск всех фоновых задач... 
		/// </summary>
		public void Start()
		{
			// Runs on a worker thread because Build blocks; returning at once lets the service
			// report it started. A service whose web API fails writes why and exits.
			Task.Run(() => new ApiService(InitLogging).Build())
				.ContinueWith(task =>
				{
					Console.WriteLine($"Unhandled exception! {task.Exception}");
					Environment.Exit(1);
				}, TaskContinuationOptions.OnlyOnFaulted);
		}

		public void Stop()
		{
			_cts.Cancel();
			// Releases the single-instance mutex so another copy can start.
			Dispose();
		}
	}
}

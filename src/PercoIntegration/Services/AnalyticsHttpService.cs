/*
 * Wraps the analytics SDK's HTTP client for face recognition and channel queries against the
 * configured analytic server. Connection parameters are built in the constructor from the current
 * configuration and reused by every request. SetupServerParameters is public, so it can be run
 * again later. Each public call goes through DoRequestAsync, which logs any exception and returns
 * the result type's default instead of throwing, so callers get null or false on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TelreRex.Analytics.SDK;
using TelreRex.Analytics.SDK.Http;
using PercoIntegration.Configuration;

namespace PercoIntegration.Services
{
	 public class AnalyticsHttpService : IAnalyticsHttpService
	{
		/// <summary>
		/// Shared SDK instance; this service only supplies per-request parameters.
		/// </summary>
		private readonly AnalyticServiceHttp _httpService = AnalyticServiceHttp.Instance;
		/// <summary>
		/// Every request carries this 120-second timeout inside ServerParameter.
		/// </summary>
		private readonly TimeSpan _timeout = TimeSpan.FromSeconds(120);
		private IConfigurationManager ConfigurationManager { get; }
		private RequestParameters ServerParameter { get; set; }
		private ILogger<AnalyticsHttpService> Logger { get; }

		/// <exception cref="ArgumentNullException">The <paramref name="configurationManager" /> is null</exception>
		/// <exception cref="ArgumentNullException">The <paramref name="logger" /> is null</exception>
		public AnalyticsHttpService(IConfigurationManager configurationManager,
			ILogger<AnalyticsHttpService> logger)
		{
			ConfigurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
			Logger = logger ?? throw new ArgumentNullException(nameof(logger));

			SetupServerParameters();
		}

		public void SetupServerParameters()
		{
			var config = ConfigurationManager.GetCurrentConfigClone();
			// Without an analytic server section ServerParameter keeps its previous value, which
			// is null on the first call, and requests then pass that to the SDK.
			if (config.AnalyticServer == null)
				return;

			var serverAddress = GetServerUri();
			var serverUser = GetServerUser();

			ServerParameter = new RequestParameters
			{
				ServerAddress = serverAddress,
				User = serverUser,
				Timeout = _timeout
			};
		}

		private Uri GetServerUri()
		{
			var config = ConfigurationManager.GetCurrentConfigClone();
			return new Uri("http://" + config.AnalyticServer.Host + ":" + config.AnalyticServer.Port);
		}

		private ServerUser GetServerUser()
		{
			var config = ConfigurationManager.GetCurrentConfigClone();
			return new ServerUser(config.AnalyticServer.Login, config.AnalyticServer.Password);
		}

		/// <summary>
		/// Добавление человека
		/// </summary>
		public async Task<PersonData> AddPersonAsync(PersonData personToAdd, CancellationToken cancellationToken) 
			=> await DoRequestAsync(
				() => _httpService.FaceRecognition.AddPersonAsync(personToAdd, ServerParameter, cancellationToken)).ConfigureAwait(false);

		/// <summary>
		/// Получение всех людей с сервера
		/// </summary>
		public async Task<IReadOnlyList<PersonData>> GetAllPersonsAsync(CancellationToken cancellationToken)
			=> await DoRequestAsync(
				() => _httpService.FaceRecognition.GetAllPersonsAsync(ServerParameter, cancellationToken)).ConfigureAwait(false);

		/// <summary>
		/// Удаление человека с сервера
		/// </summary>
		public async Task<bool> DeletePersonAsync(ModifyObjectRequest request, CancellationToken cancellationToken)
			=> await DoRequestAsync(
				() => _httpService.FaceRecognition.DeletePersonAsync(request, ServerParameter, cancellationToken)).ConfigureAwait(false);

		/// <summary>
		/// Awaits the SDK call and turns any exception into a log entry plus a default result. That
		/// includes OperationCanceledException from a cancelled token, so cancellation also yields
		/// null or false rather than an exception.
		/// </summary>
		private async Task<T> DoRequestAsync<T>(Func<Task<T>> request)
		{
			try
			{
				return await request.Invoke().ConfigureAwait(false);
			}
			catch (HttpApiException ex)
			{
				// SDK HTTP errors print the full exception to the console; other errors print only
				// a generic message there.
				Logger.LogError(ex, "Http request error!");
				Console.WriteLine(ex);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Http request error!");
				Console.WriteLine("Ошибка получения данных");
			}

			// Reached only after an exception; this is null for reference results and false for
			// the bool returned by DeletePersonAsync.
			return default;
		}

		/// <summary>
		/// Получение списка каналов с сервера
		/// </summary>
		public async Task<IReadOnlyList<ChannelInfo>> GetChannelsAsync(CancellationToken cancellationToken) 
			=> await DoRequestAsync(() => 
				_httpService.Channels.GetAnalyticsChannelsInfoAsync(ServerParameter, cancellationToken)).ConfigureAwait(false);
		
	}
}

/*
 * Entry point that runs the integration as a Topshelf service. Main hooks a handler that prints
 * unhandled exceptions and prints system information on .NET Core builds. It then configures the
 * host: LocalSystem account, delayed automatic start, Serilog, service names, immediate restarts
 * on failure, and MonitoringService driven through its Start and Stop. The Topshelf exit code is
 * printed and returned as the process exit code.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;
using PercoIntegration;
using Serilog.Events;
using Topshelf;

namespace PercoIntegration
{
	class Program
	{
		private const string ServerServiceDescription = "Perco Integration Service";
		private const string ServerServiceDisplayName = "Perco Integration Server";
		private const string ServerServiceName = "Perco Integration";

		private static string SystemInfo
		{
			get
			{
				// Turns a bitness flag into a "(x64)" or "(x86)" suffix for the OS and process
				// lines.
				string Id64(bool is64)
				{
					return is64 ? "(x64)" : "(x86)";
				}

				var sb = new StringBuilder();
				sb.AppendLine("Local system information:");
				// Registry access fails off Windows, and a missing key makes GetValue return null
				// so ToString throws; the empty catch just omits the OS line in those cases.
				try
				{
					var releaseId = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "").ToString();
					var productName = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", "").ToString();
					sb.AppendLine($"OS               = {productName} {releaseId}");
				}

				catch {}

				sb.AppendLine($"OS  Version      = {Environment.OSVersion} {Id64(Environment.Is64BitOperatingSystem)}");
				sb.AppendLine($"Env Version      = {Environment.Version} {Id64(Environment.Is64BitProcess)}");
				sb.AppendLine($"Processor count  = {Environment.ProcessorCount}");
				return sb.ToString();
			}
		}
		
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception exception)
				Console.WriteLine($"Unhandled exception! {exception}");
			else
				Console.WriteLine("Unhandled exception!");
		}

		public static int Main(string[] args)
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			SetupCore();
			return RunApplication();
		}

		/// <summary>
		/// Conditional removes the call in Main at compile time unless the NETCOREAPP symbol is
		/// defined.
		/// </summary>
		[Conditional("NETCOREAPP")]
		private static void SetupCore()
		{
			Console.WriteLine(SystemInfo);
		}

		private static int RunApplication()
		{
			var exitCode = HostFactory.New(host =>
			{
				host.RunAsLocalSystem();
				// The 20-second start limit is extended by the 120 seconds requested before start
				// below.
				host.SetStartTimeout(TimeSpan.FromSeconds(20));
				host.SetStopTimeout(TimeSpan.FromSeconds(10));
				host.StartAutomaticallyDelayed();
				
				host.UseSerilog();

				host.SetDescription(ServerServiceDescription);
				host.SetDisplayName(ServerServiceDisplayName);
				host.SetServiceName(ServerServiceName);
				// The three actions map in order to the first, second and later failures, and each
				// one restarts the service with no delay.
				host.EnableServiceRecovery(recovery =>
				{
					recovery.RestartService(TimeSpan.Zero);
					recovery.RestartService(TimeSpan.Zero);
					recovery.RestartService(TimeSpan.Zero);
				});
				host.OnException(ex => Console.WriteLine($"Unhandled exception! {ex}"));

				host.Service<MonitoringService>(starter =>
				{
					starter.ConstructUsing(settings => new MonitoringService(settings));
					starter.WhenStarted(tc => tc.Start())
						.BeforeStartingService(a => a.RequestAdditionalTime(TimeSpan.FromSeconds(120)));
					starter.WhenStopped(tc => tc.Stop());
				});
			}).Run();

			Console.WriteLine(exitCode.ToString());
			// The Topshelf exit code enum is cast to its numeric value for the process exit code.
			return (int)exitCode;
		}
	}
}

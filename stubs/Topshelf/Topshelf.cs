// Replacement for Topshelf, which is not served here: the members the service calls. It does what
// Topshelf does when run from a console: builds the service, starts it, runs until Ctrl+C or SIGTERM
// and stops it. Settings that only matter to the Windows service manager are kept, not acted on.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Topshelf.Runtime;

namespace Topshelf.Runtime
{
    public class HostSettings
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public TimeSpan StartTimeout { get; internal set; }
        public TimeSpan StopTimeout { get; internal set; }
    }
}

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1
    }

    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            return new Host(configurator);
        }
    }

    public class HostConfigurator
    {
        internal HostSettings Settings { get; } = new HostSettings();
        internal Action<Exception> ExceptionCallback { get; private set; } = _ => { };
        internal Action<string> Log { get; set; } = Console.WriteLine;
        internal Func<HostSettings, IServiceControl> ServiceFactory { get; private set; }

        /// <summary>
        /// Empty in this stub, so neither call has any effect, while Topshelf uses them to choose
        /// the account and the start mode the service is installed with.
        /// </summary>
        public void RunAsLocalSystem() { }
        public void StartAutomaticallyDelayed() { }
        public void SetStartTimeout(TimeSpan timeout) => Settings.StartTimeout = timeout;
        public void SetStopTimeout(TimeSpan timeout) => Settings.StopTimeout = timeout;
        public void SetServiceName(string name) => Settings.ServiceName = name;
        public void SetDisplayName(string name) => Settings.DisplayName = name;
        public void SetDescription(string description) => Settings.Description = description;
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());
        public void OnException(Action<Exception> callback) => ExceptionCallback = callback;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            ServiceFactory = service.Build;
        }
    }

    public static class SerilogConfiguratorExtensions
    {
        /// <summary>
        /// The host writes its own messages to Serilog's static logger.
        /// </summary>
        public static void UseSerilog(this HostConfigurator configurator) =>
            configurator.Log = message => Serilog.Log.Information(message);
    }

    public class ServiceRecoveryConfigurator
    {
        /// <summary>
        /// The delay is dropped and nothing is recorded here, whereas Topshelf registers a restart
        /// as a recovery action with the Windows service manager.
        /// </summary>
        public ServiceRecoveryConfigurator RestartService(TimeSpan delay) => this;
    }

    public class HostStartContext
    {
        /// <summary>
        /// Does nothing in this stub, while Topshelf asks the Windows service manager for more time
        /// to start.
        /// </summary>
        public void RequestAdditionalTime(TimeSpan timeRemaining) { }
    }

    internal interface IServiceControl
    {
        void Start();
        void Stop();
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<HostSettings, T> _factory;
        private Action<T> _start = _ => { };
        private Action<T> _stop = _ => { };
        private Action<HostStartContext> _beforeStart = _ => { };

        public ServiceConfigurator<T> ConstructUsing(Func<HostSettings, T> factory)
        {
            _factory = factory;
            return this;
        }

        public ServiceConfigurator<T> WhenStarted(Action<T> start)
        {
            _start = start;
            return this;
        }

        public ServiceConfigurator<T> BeforeStartingService(Action<HostStartContext> callback)
        {
            _beforeStart = callback;
            return this;
        }

        public ServiceConfigurator<T> WhenStopped(Action<T> stop)
        {
            _stop = stop;
            return this;
        }

        internal IServiceControl Build(HostSettings settings) => new Control(this, _factory(settings));

        private class Control : IServiceControl
        {
            private readonly ServiceConfigurator<T> _configurator;
            private readonly T _service;

            public Control(ServiceConfigurator<T> configurator, T service)
            {
                _configurator = configurator;
                _service = service;
            }

            public void Start()
            {
                _configurator._beforeStart(new HostStartContext());
                _configurator._start(_service);
            }

            public void Stop() => _configurator._stop(_service);
        }
    }

    public class Host
    {
        private readonly HostConfigurator _configurator;

        internal Host(HostConfigurator configurator) => _configurator = configurator;

        /// <summary>
        /// Builds and starts the service, waits for Ctrl+C or SIGTERM and stops it. An exception on
        /// the way goes to OnException and makes the exit code AbnormalExit.
        /// </summary>
        public TopshelfExitCode Run()
        {
            // Unlike Topshelf, no command-line arguments are read, so there are no install,
            // uninstall or other verbs: each call runs the service in the console.
            var settings = _configurator.Settings;
            IServiceControl service;
            try
            {
                service = _configurator.ServiceFactory(settings);
                service.Start();
            }
            catch (Exception ex)
            {
                _configurator.Log($"The {settings.ServiceName} service could not be started.");
                _configurator.ExceptionCallback(ex);
                return TopshelfExitCode.AbnormalExit;
            }

            using var stopRequested = new ManualResetEventSlim();
            void OnSignal(PosixSignalContext context)
            {
                context.Cancel = true;
                stopRequested.Set();
            }
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal))
            {
                _configurator.Log($"The {settings.ServiceName} service is now running, press Control+C to exit.");
                stopRequested.Wait();
            }

            try
            {
                _configurator.Log($"Stopping the {settings.ServiceName} service");
                service.Stop();
                return TopshelfExitCode.Ok;
            }
            catch (Exception ex)
            {
                _configurator.ExceptionCallback(ex);
                return TopshelfExitCode.AbnormalExit;
            }
        }
    }
}

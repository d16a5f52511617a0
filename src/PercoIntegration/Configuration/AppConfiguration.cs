/*
 * Keeps the server settings in a JSON file and serves the loaded copy to the rest of the program.
 * TryLoad creates a default file when none exists, reads it, lets FixConfigOnLoad patch it and
 * publishes it. TryUpdate backs up the current settings, writes the new ones and reloads from
 * disk. One reentrant lock guards everything, so the nested chain TryLoad, FixConfigOnLoad,
 * TryUpdate, TryLoad on one thread does not deadlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TelreRex.Analytics.Config;

namespace PercoIntegration.Configuration
{
    public class AppConfiguration : IConfigurationManager, IConfigurationProvider
    {
        protected virtual string ConfigFileName { get; }
        protected virtual string BackupConfigFileName { get; }

        private ServerConfig _currentConfiguration;
        public ServerConfig CurrentConfiguration
        {
            get
            {
                lock (_syncRoot)
                {
                    return _currentConfiguration;
                }
            }
            private set
            {
                lock (_syncRoot)
                {
                    _currentConfiguration = value;
                    // The event is raised while the lock is held, so handlers run before any other
                    // thread can read or replace the settings.
                    CurrentConfigurationChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private readonly object _syncRoot = new();
        private readonly IConfigurationFile<ServerConfig> _file = new JsonServerConfig();

        public event EventHandler CurrentConfigurationChanged;

        private ILogger<IConfigurationManager> Logger { get; }

        public AppConfiguration(ILogger<IConfigurationManager> logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // On Windows the folder sits under the ProgramData variable, elsewhere under HOME; if
            // the chosen variable is unset, Path.Combine gets null and the constructor throws.
            var programDataPlatform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "ProgramData" : "HOME";
            var programDataPath = Path.Combine(Environment.GetEnvironmentVariable(programDataPlatform), "Torlarex", "PercoIntegration");

            ConfigFileName = Path.Combine(programDataPath, "server_config.json");
            BackupConfigFileName = Path.Combine(programDataPath, "server_config_backup.json");

            TryLoad();
        }
        
        private void SaveDebugConfiguration()
        {
            var config = new ServerConfig
            {
                Name = "Integration Server",
                WebApiPort = 5010
            };

            TryUpdate(config);
        }

        public bool TryLoad()
        {
            lock (_syncRoot)
            {
                try
                {
                    EnsureDirectory();
                
                    if (!File.Exists(ConfigFileName))
                    {
                        var defaultConfiguration = CreateDefaultConfigurationFile();
                        _file.WriteConfiguration(ConfigFileName, defaultConfiguration);
                    }

                    var configuration = _file.ReadConfiguration(ConfigFileName);
                    FixConfigOnLoad(configuration);

                    CurrentConfiguration = configuration;

                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, such as unreadable JSON, is logged at information level and
                    // reported as false, and the previously published settings stay in place.
                    Logger.LogInformation("TryLoad error: {ex}", ex);
                    return false;
                }
            }
        }

        protected virtual void FixConfigOnLoad(ServerConfig config)
        {
            // Nulls are omitted when writing, so a file saved without ChannelBinder reads back
            // with it null. The empty list is saved at once, and the inner reload then finds an
            // empty array and stops recursing. The change event therefore fires twice for this one
            // load.
            if (config.ChannelBinder == null)
            {
                config.ChannelBinder = new List<ChannelBinder>();
                TryUpdate(config);
            }
        }

        public virtual bool TryUpdate(ServerConfig newConfiguration)
        {
            lock (_syncRoot)
            {
                // This is a reference comparison, and the throw sits outside the try. Passing the
                // published instance itself fails, so callers must edit a copy from
                // GetCurrentConfigClone.
                if (CurrentConfiguration == newConfiguration)
                {
                    throw new InvalidOperationException("Use different object to update configuration!");
                }

                try
                {
                    EnsureDirectory();

                    // The settings being replaced go to the backup file first. Success is whatever
                    // the reload returns, so a file that cannot be read back yields false.
                    _file.WriteConfiguration(BackupConfigFileName, CurrentConfiguration);
                    _file.WriteConfiguration(ConfigFileName, newConfiguration);

                    return TryLoad();
                }
                catch (Exception ex)
                {
                    Logger.LogInformation("TryUpdate error: {ex}", ex);
                    return false;
                }
            }
        }

        public ServerConfig GetCurrentConfigClone()
        {
            lock (_syncRoot)
            {
                // The copy is a JSON round trip, so callers can change it without touching the
                // published settings.
                return _file.CloneConfiguration(CurrentConfiguration);
            }
        }

        private void EnsureDirectory()
        {
            var programDataPath = Path.GetDirectoryName(ConfigFileName);
            if (!Directory.Exists(programDataPath))
            {
                Directory.CreateDirectory(programDataPath);
            }
        }
        
        protected virtual ServerConfig CreateDefaultConfigurationFile()
        {
            return new ServerConfig();
        }
    }
}

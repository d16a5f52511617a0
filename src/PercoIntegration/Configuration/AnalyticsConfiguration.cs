/*
 * Points the inherited configuration loading at a caller-given file. The constructor requires the
 * file to exist and stores the path returned by ConfigFileName. It calls TryLoad only after that,
 * so ConfigFileName already returns the path when TryLoad runs.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;
using TelreRex.Analytics.Config;

namespace PercoIntegration.Configuration
{
    public class AnalyticsConfiguration : TelreRex.Analytics.Config.AppConfiguration
    {
        private readonly string _configPath;

        public AnalyticsConfiguration(string configPath)
            : base(null)
        {
            if (!File.Exists(configPath))
            {
                throw new ArgumentException($"Configuration file '{configPath}' is not exists!");
            }
            _configPath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            TryLoad();
        }

        protected override string ConfigFileName => _configPath;
    }
}

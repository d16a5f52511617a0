namespace PercoIntegration.Configuration
{
    /// <summary>
    /// Startup hands the manager out as the provider too.
    /// </summary>
    public interface IConfigurationManager : IConfigurationProvider
    {
        ServerConfig GetCurrentConfigClone();
        bool TryUpdate(ServerConfig newConfiguration);
    }
}

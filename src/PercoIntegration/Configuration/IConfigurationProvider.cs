namespace PercoIntegration.Configuration
{
    public interface IConfigurationProvider
    {
        ServerConfig CurrentConfiguration { get; }
    }
}

/*
 * Builds an AnalyticsServer from a marker and credential through IServerFactory.
 */
namespace COMServer.Analytics.AnalyticServer
{
    public class AnalyticsServerFactory : IServerFactory
    {
        public IServer CreateServer(ServerMarker marker, Credential credential)
        {
            return new AnalyticsServer(marker, credential);
        }
    }
}

namespace COMServer.Analytics.AnalyticServer
{
    /// <summary>
    /// The analytics server as the COM server sees it.
    /// </summary>
    public interface IAnalyticsServer : IServer
    {
    }
}

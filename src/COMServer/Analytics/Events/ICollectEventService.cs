namespace COMServer.Analytics.Events
{
    /// <summary>
    /// Hands the server's events on to the events pusher.
    /// </summary>
    public interface ICollectEventService
    {
    }
}

namespace COMServer.Analytics.Events
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides events from VelviVik Analytic Server.
    /// </summary>
    public interface IEventsPusher
    {
        /// <summary>
        /// Processes event.
        /// </summary>
        void Process(PercoEvent @event);
        /// <summary>
        /// Waits for event.
        /// </summary>
        /// <param name="channelID">A channel id to wait event.</param>
        /// <param name="timeout">A timeout to wait.</param>
        /// <param name="cancellationToken">A token to cancell operation.</param>
        /// <returns>An event or if the method time out a null value.</returns>
        Task<PercoEvent> Observe(int? channelID, TimeSpan timeout, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Subscribes for events.
    /// </summary>
    public interface IEventSubscription : IDisposable
    {
        /// <summary>
        /// Handles event.
        /// </summary>
        /// <returns>True if the event has been handled otherwise false.</returns>
        bool OnEventReceived(PercoEvent @event);
    }
}

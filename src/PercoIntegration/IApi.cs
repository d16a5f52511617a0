namespace PercoIntegration
{
    /// <summary>
    /// Служба WEB API
    /// </summary>
    public interface IApi
    {
        /// <summary>
        /// Builds the web host and serves until it shuts down.
        /// </summary>
        void Build();
    }
}

namespace ElteLix.IppCore.Server
{
    /// <summary>
    /// This is simple abstraction for the HttpServer to be able to log 
    /// messages to it's client.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// LogError takes only a message and gives no place for user data.
        /// </summary>
        void LogError(string msg);
        /// <summary>
        /// userData is optional and defaults to null, so callers may omit it.
        /// </summary>
        void LogInfo(string msg, object userData = null);
    }
}

namespace Obrotro.Wem.Native.SysNotify.Logging
{
    /// <summary>
    /// Define the level of the log messages.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Info is the default value of a LogLevel.
        /// </summary>
        Info = 0,
        Warning,
        Error
    }

    /// <summary>
    /// Delegate to the logging function.
    /// </summary>
    public delegate void LogMessage(LogLevel level, string message);
}

/*
 * Gives models a host logging callback tagged with a source and a severity level, plus a
 * cancellation token to observe.
 */
using System.Threading;

namespace ML.SDK.Models
{
    // Context

    public interface IModelContext
    {
        // Logging
        void Log(string source, string message, LogLevel level);
        CancellationToken CancellationToken { get; }

    }
    public enum LogLevel
    {
        Info,
        Warning,
        Error,
        Success
    }
}

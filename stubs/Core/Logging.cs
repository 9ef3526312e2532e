// Stand-in for the modelling framework's trace logging (not available here): the listener the
// server subscribes to for the framework's own trace messages.
using System;

namespace Eco.Logging
{
    public enum TraceCategory
    {
        Info,
        Warning,
        Error,
        Sql,
        Ocl,
        Persistence
    }

    public class TraceEventArgs : EventArgs
    {
        public TraceEventArgs(TraceCategory category, string message)
        {
            Category = category;
            Message = message;
        }

        public TraceCategory Category { get; }
        public string Message { get; }
    }

    public class EcoListener
    {
        public static EcoListener Singleton { get; } = new EcoListener();

        public event EventHandler<TraceEventArgs> OnTraceLog;

        /// <summary>Writes a trace message to the subscribers.</summary>
        public void Trace(TraceCategory category, string message)
        {
            OnTraceLog?.Invoke(this, new TraceEventArgs(category, message));
        }
    }
}

// Stand-in for the modelling framework's support and logging helpers (not available here):
// runtime resolution of EcoSpace types by name, diagnostics switches (dispose tracking, memory
// tracking) and the display-queue switch.
using System;
using System.Collections.Generic;

namespace Eco.Support
{
    public class EventArgsEcoSpaceRuntimeTypeResolution : EventArgs
    {
        public EventArgsEcoSpaceRuntimeTypeResolution(string ecoSpaceTypeName) { EcoSpaceTypeName = ecoSpaceTypeName ?? ""; }

        public string EcoSpaceTypeName { get; }
        public Type ResolvedType { get; set; }
    }

    public static class TypeSupport
    {
        /// <summary>Raised when an EcoSpace type name cannot be found among the loaded types.</summary>
        public static event EventHandler<EventArgsEcoSpaceRuntimeTypeResolution> EcoSpaceRuntimeTypeResolution;

        /// <summary>Finds an EcoSpace type by full name: loaded assemblies first, then the event.</summary>
        public static Type ResolveEcoSpaceType(string typeName)
        {
            if (string.IsNullOrEmpty(typeName)) return null;
            Type t = Type.GetType(typeName, false);
            if (t == null)
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = a.GetType(typeName, false);
                    if (t != null) break;
                }
            if (t != null) return t;
            var args = new EventArgsEcoSpaceRuntimeTypeResolution(typeName);
            EcoSpaceRuntimeTypeResolution?.Invoke(null, args);
            return args.ResolvedType;
        }
    }
}

namespace Eco.Support
{
    /// <summary>Per-type switch for the framework's dispose diagnostics (no effect here).</summary>
    public static class FinalizationDebugger<T>
    {
        public static bool RunProperDispose { get; set; } = true;
    }
}

namespace MDriven.Runtime.Utils
{
    /// <summary>Process-wide switches for memory diagnostics (no effect here).</summary>
    public static class MemoryTracking
    {
        public static bool TrackDisposeLifecycle { get; set; }
        public static bool CollectInstantiationStackTrace { get; set; }
    }
}

namespace Eco.Handles
{
    /// <summary>The queue of deferred UI updates; the server keeps it off.</summary>
    public static class DisplayQueue
    {
        public static bool DisplayQueueTurnedOn { get; set; }
    }
}

// Stand-in for the modelling framework's runtime utilities (not available here): a shared
// recyclable memory stream manager that can report its use.
using System;

namespace MDriven.Runtime.Utils
{
    public class ReportingRecyclableMemoryStreamManager
    {
        public static ReportingRecyclableMemoryStreamManager Singleton { get; } = new ReportingRecyclableMemoryStreamManager();

        public static Microsoft.IO.RecyclableMemoryStreamManager MemoryStreamManager { get; } = new Microsoft.IO.RecyclableMemoryStreamManager();

        /// <summary>When on, stream use is counted for the report.</summary>
        public bool CollectReport { get; set; }

        public long SmallPoolInUseSize => MemoryStreamManager.SmallPoolInUseSize;
        public long SmallPoolFreeSize => MemoryStreamManager.SmallPoolFreeSize;
        public long LargePoolInUseSize => MemoryStreamManager.LargePoolInUseSize;
        public long LargePoolFreeSize => MemoryStreamManager.LargePoolFreeSize;

        public override string ToString()
        {
            return "Small pool in use " + SmallPoolInUseSize + ", free " + SmallPoolFreeSize
                + "; large pool in use " + LargePoolInUseSize + ", free " + LargePoolFreeSize;
        }
    }
}

/*
 * Plain property holders with no behaviour: one carries inputs and an output list for a single job
 * run, another carries query text, caching flags, paging settings and a nested list of result
 * cells.
 */
using System.Collections.Generic;
using System.Web;

namespace AppCompleteGeneric.Controllers
{
    public class ExecuteOneJobManuallyM
    {
        public string Variables { get; set; }
        public string PreEAL { get; set; }
        public string ServerSideJobInspected { get; set; }
        public string ServerSideJobRootID { get; set; }
        public List<string> Output { get; set; }
    }
    public class OclPSVM
    {
        public string OclPS { get; set; }
        public string Variables { get; set; }
        public string SQL { get; set; }
        public string Header { get; set; }
        public string PreEAL { get; set; }
        public string ServerSideJobInspected { get; set; }
        public List<List<ResultCell>> Results { get; set; }
        public bool CachedAndAutoUpdated { get; set; }
        /// <summary>
        /// The setter is internal, so only code in the same assembly can assign this flag; other
        /// code can only read it.
        /// </summary>
        public bool CacheInvalidationEnabled { get; internal set; }
        /// <summary>
        /// Paging starts at 100 items per page and page 1 unless a caller sets other values.
        /// </summary>
        public int MaxPerPage { get; set; } = 100;
        public int Page { get; set; } = 1;
    }

    public class ResultCell
    {
        public bool IsRaw { get; set; }
        public string Value { get; set; }
    }

}

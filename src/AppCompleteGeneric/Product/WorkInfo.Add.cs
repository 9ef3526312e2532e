using System;
using System.Linq;
using Eco.Persistence;

namespace AppCompleteGeneric.admin
{
    // Second half of WorkInfo (admin/WorkInfo.cs): LogUsage feeds it from the persistence timing
    // callbacks; the work-timing pages (Home/WorkInfo, Work/GetWorkImg, admin/WorkInfo.aspx,
    // admin/GetWorkImage.ashx) draw List and ListOngoing over the last 10 hours.
    public partial class WorkInfo
    {
        /// <summary>
        /// The longest window any timing chart shows; older points are dropped.
        /// </summary>
        static readonly TimeSpan KeepFor = TimeSpan.FromHours(10);

        /// <summary>
        /// Upper bound of kept points per name, so a very busy name cannot grow without limit.
        /// </summary>
        const int MaxPoints = 5000;

        /// <summary>
        /// isStart: the timing was created, its work is ongoing. Otherwise the timing ended: its
        /// ongoing point is dropped and a finished point with the time it took is added.
        /// </summary>
        public void Add(PersistenceTiming pt, bool isStart)
        {
            var now = DateTime.Now;
            if (isStart)
            {
                lock (_wplistOngoing)
                {
                    _wplistOngoing.Add(new WorkPoint() { Start = pt.Start, Duration = TimeSpan.Zero, Name = pt.Name, OCL = pt.Ocl, PT = pt });
                    DropOld(_wplistOngoing, now);
                }
                return;
            }

            lock (_wplistOngoing)
            {
                _wplistOngoing.RemoveAll(wp => ReferenceEquals(wp.PT, pt));
            }

            lock (_wplist)
            {
                _wplist.Add(new WorkPoint() { Start = pt.Start, Duration = pt.Duration, Name = pt.Name, OCL = pt.Ocl, PT = pt });
                DropOld(_wplist, now);
            }
        }

        private static void DropOld(System.Collections.Generic.List<WorkPoint> list, DateTime now)
        {
            var oldest = now - KeepFor;
            int remove = 0;
            while (remove < list.Count && list[remove].Start < oldest)
                remove++;
            if (list.Count - remove > MaxPoints)
                remove = list.Count - MaxPoints;
            if (remove > 0)
                list.RemoveRange(0, remove);
        }
    }
}

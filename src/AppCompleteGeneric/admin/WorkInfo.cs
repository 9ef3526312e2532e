/*
 * Holds lists of WorkPoint records; both properties return array copies taken under each list's
 * own lock, so callers can read them while the lists change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.Persistence;

namespace AppCompleteGeneric.admin
{
  public partial class WorkInfo
  {

    List<WorkPoint> _wplist = new List<WorkPoint>();

    public WorkPoint[] List
    {
      get
      {
        lock (_wplist)
        {
          return _wplist.ToArray();
        }
      }
    }

    List<WorkPoint> _wplistOngoing = new List<WorkPoint>();

    public WorkPoint[] ListOngoing
    {
      get
      {
        lock (_wplistOngoing)
        {
          return _wplistOngoing.ToArray();
        }
      }
    }
  }

  /// <summary>
  /// Plain record of one piece of work: its start, duration, OCL text, name and a
  /// PersistenceTiming.
  /// </summary>
  public class WorkPoint
  {
    public DateTime Start { get; set; }
    public TimeSpan Duration { get; set; }
    public string OCL { get; set; }
    public string Name { get; set; }
    public PersistenceTiming PT { get; set; }
  }

}

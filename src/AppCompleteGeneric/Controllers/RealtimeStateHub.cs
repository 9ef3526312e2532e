/*
 * Relays change notices between clients: object changes go to every other client, and version
 * reports go to everyone, including the caller.
 */
using Microsoft.AspNet.SignalR;

namespace AppCompleteGeneric.Controllers
{
    public class RealtimeStateHub : Hub
    {
        public void RealtimeChangeInClient(object objectid, int classid, int featureindex)
        {
            Clients.Others.RealtimeStateUpdate(objectid, classid, featureindex);
        }
        public void AllIsWellLatestVersionId(string guid, int version)
        {
            Clients.All.AllIsWellLatestVersionId(guid, version);
        }
    }
}

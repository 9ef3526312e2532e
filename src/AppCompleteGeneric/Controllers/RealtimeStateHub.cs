using Microsoft.AspNet.SignalR;

namespace AppCompleteGeneric.Controllers
{
    public class RealtimeStateHub : Hub
    {
        public void RealtimeChangeInClient(object objectid, int classid, int featureindex)
        {
            Clients.Others.SendAsync("RealtimeStateUpdate", objectid, classid, featureindex);
        }
        public void AllIsWellLatestVersionId(string guid, int version)
        {
            Clients.All.SendAsync("AllIsWellLatestVersionId", guid, version);
        }
    }
}

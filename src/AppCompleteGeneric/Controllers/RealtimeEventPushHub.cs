/*
 * Tracks SignalR connection states and relays named events to subscribed connections. Static sets
 * record which connection ids are connected, stopped or disconnected. A static map keyed by event
 * guid holds each subscriber's cookie. SubscribeToEvent fills that map, and TriggerEvent reads it
 * to push ReceiveEvent to each subscriber. The statics are shared by every hub instance, so each
 * access goes through a lock.
 */
using Microsoft.AspNet.SignalR;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AppCompleteGeneric.Controllers
{
    public class RealtimeEventPushHub : Hub
    {
        public static HashSet<string> Connected = new HashSet<string>();
        public static HashSet<string> Stopped = new HashSet<string>();
        public static HashSet<string> Disconnected = new HashSet<string>();

        public override Task OnConnected()
        {
            lock (Connected) // the three sets are changed under this one lock
                Connected.Add(Context.ConnectionId);
            return base.OnConnected();
        }

        /// <summary>
        /// A stopped connection leaves every event group, so later triggers skip it. A non-stop
        /// disconnect keeps its subscriptions and is only moved to Disconnected, which
        /// OnReconnected takes it back out of.
        /// </summary>
        public override Task OnDisconnected(bool stop)
        {
            lock (Connected)
                Connected.Remove(Context.ConnectionId);
            if (stop)
            {
                lock (Connected)
                    Stopped.Add(Context.ConnectionId);

                lock (GroupsDict)
                {
                    foreach (var group in GroupsDict.Values)
                    {
                        group.Remove(Context.ConnectionId);
                    }
                }
            }
            else
                lock (Connected)
                    Disconnected.Add(Context.ConnectionId);
            return base.OnDisconnected(stop);
        }

        public override Task OnReconnected()
        {
            lock (Connected)
            {
                Disconnected.Remove(Context.ConnectionId);
                Connected.Add(Context.ConnectionId);
            }
            return base.OnReconnected();
        }

        public class ClientAndCookie
        {
            public string ClientId { get; set; }
            public string ClientCookie { get; set; }
        }
        /// <summary>
        /// Maps an event guid to its subscribers, keyed by connection id. Each entry keeps the
        /// cookie sent back with every event, and this dictionary is also its own lock.
        /// </summary>
        public static Dictionary<string, Dictionary<string, ClientAndCookie>> GroupsDict = new Dictionary<string, Dictionary<string, ClientAndCookie>>();

        public void SubscribeToEvent(string eventguid, string clientcookie)
        {
            lock (GroupsDict)
            {
                if (!GroupsDict.ContainsKey(eventguid))
                    GroupsDict.Add(eventguid, new Dictionary<string, ClientAndCookie>());
                if (!GroupsDict[eventguid].ContainsKey(Context.ConnectionId))
                    GroupsDict[eventguid].Add(Context.ConnectionId, new ClientAndCookie { ClientId = Context.ConnectionId, ClientCookie = clientcookie });
                else
                    GroupsDict[eventguid][Context.ConnectionId] = new ClientAndCookie { ClientId = Context.ConnectionId, ClientCookie = clientcookie }; //Override
                // Because the entry is added first and removed here, an empty cookie or
                // "endsubscription" (in any letter case) ends any earlier subscription from this
                // connection. The group key itself stays, even when left empty.
                if (string.IsNullOrEmpty(clientcookie) || clientcookie.ToLower() == "endsubscription")
                {
                    GroupsDict[eventguid].Remove(Context.ConnectionId);
                }
            }
        }

        public void TriggerEvent(string eventguid, string eventData, bool eventRemoveAfterSend)
        {
            lock (GroupsDict)
            {
                Dictionary<string, ClientAndCookie> dict;
                if (GroupsDict.TryGetValue(eventguid, out dict))
                {
                    foreach (var clientAndCookie in dict.Values)
                    {
                        // Each subscriber gets its own cookie back alongside the event data, so
                        // the client can match the event to what it subscribed with.
                        Clients.Client(clientAndCookie.ClientId).ReceiveEvent(eventguid, clientAndCookie.ClientCookie, eventData);
                    }
                }
                // This removal runs even when no group existed. It drops every subscription to
                // this guid, so each subscriber receives the event only once.
                if (eventRemoveAfterSend)
                    GroupsDict.Remove(eventguid);
            }
        }
    }
}

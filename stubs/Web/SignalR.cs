// Stand-in for SignalR (Microsoft.AspNet.SignalR, not served here): the Hub base class with its
// caller Context and its dynamic Clients, and a plain in-process hub host that keeps the
// connections and the client calls the hubs make (HubHost), with a plain HTTP face (HubHttpHandler)
// in place of SignalR's own protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// SignalR's own HubCallerContext also carries the request with its headers, query string and
    /// cookies; this stub keeps only the connection id and the user. The user is whatever Create or
    /// HubHttpHandler passed in, and Create passes null unless it is given one.
    /// </summary>
    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, IPrincipal user)
        {
            ConnectionId = connectionId;
            User = user;
        }

        public string ConnectionId { get; }
        public IPrincipal User { get; }
    }

    /// <summary>A client call made by a hub: the method name, its arguments and the connections it goes to.</summary>
    public class HubClientCall
    {
        public HubClientCall(string hubName, IList<string> connectionIds, string method, object[] args)
        {
            HubName = hubName;
            ConnectionIds = connectionIds;
            Method = method;
            Args = args;
        }

        public string HubName { get; }
        public IList<string> ConnectionIds { get; }
        public string Method { get; }
        public object[] Args { get; }
    }

    /// <summary>The plain hub host: the connected clients per hub and the calls waiting for each client.</summary>
    public static class HubHost
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> connections = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>();
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<HubClientCall>> pending = new ConcurrentDictionary<string, ConcurrentQueue<HubClientCall>>();

        public static event EventHandler<HubClientCallEventArgs> ClientCalled;

        public static IList<string> Connections(string hubName)
        {
            ConcurrentDictionary<string, byte> c;
            return connections.TryGetValue(hubName, out c) ? c.Keys.ToList() : new List<string>();
        }

        /// <summary>Creates the hub for one call from a client, with its context, and connects the client.</summary>
        public static THub Create<THub>(string connectionId, IPrincipal user = null) where THub : Hub, new()
        {
            var hub = new THub();
            hub.Attach(connectionId, user);
            Register(hub.HubName, connectionId);
            return hub;
        }

        /// <summary>Notes a client as connected to a hub.</summary>
        public static void Register(string hubName, string connectionId)
        {
            connections.GetOrAdd(hubName, _ => new ConcurrentDictionary<string, byte>())[connectionId] = 0;
        }

        public static void Disconnect(string hubName, string connectionId)
        {
            ConcurrentDictionary<string, byte> c;
            byte b;
            if (connections.TryGetValue(hubName, out c)) c.TryRemove(connectionId, out b);
        }

        /// <summary>The calls waiting for a client (taken away).</summary>
        public static IList<HubClientCall> TakePending(string connectionId)
        {
            var res = new List<HubClientCall>();
            ConcurrentQueue<HubClientCall> q;
            HubClientCall call;
            if (pending.TryGetValue(connectionId, out q))
                while (q.TryDequeue(out call)) res.Add(call);
            return res;
        }

        internal static void Send(HubClientCall call)
        {
            foreach (var id in call.ConnectionIds)
                pending.GetOrAdd(id, _ => new ConcurrentQueue<HubClientCall>()).Enqueue(call);
            ClientCalled?.Invoke(null, new HubClientCallEventArgs(call));
        }
    }

    public class HubClientCallEventArgs : EventArgs
    {
        public HubClientCallEventArgs(HubClientCall call) { Call = call; }

        public HubClientCall Call { get; }
    }

    /// <summary>Stands for a set of clients: any method called on it is sent to them.</summary>
    public class HubClientProxy : DynamicObject
    {
        private readonly string hubName;
        private readonly Func<IList<string>> targets;

        public HubClientProxy(string hubName, Func<IList<string>> targets)
        {
            this.hubName = hubName;
            this.targets = targets;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HubHost.Send(new HubClientCall(hubName, targets(), binder.Name, args));
            result = Task.FromResult(0);
            return true;
        }
    }

    /// <summary>
    /// SignalR's IHubCallerConnectionContext also offers Caller, AllExcept, Group, Groups,
    /// OthersInGroup, User and Users. This stub has only All, Others, Client and Clients, so hub
    /// code that uses the others does not compile against it.
    /// </summary>
    public interface IHubCallerConnectionContext<T>
    {
        T All { get; }
        T Others { get; }
        T Client(string connectionId);
        T Clients(IList<string> connectionIds);
    }

    internal class HubCallerConnectionContext : IHubCallerConnectionContext<object>
    {
        private readonly string hubName;
        private readonly string caller;

        public HubCallerConnectionContext(string hubName, string caller)
        {
            this.hubName = hubName;
            this.caller = caller;
        }

        public object All => new HubClientProxy(hubName, () => HubHost.Connections(hubName));
        public object Others => new HubClientProxy(hubName, () => HubHost.Connections(hubName).Where(c => c != caller).ToList());
        public object Client(string connectionId) { return new HubClientProxy(hubName, () => new List<string> { connectionId }); }
        public object Clients(IList<string> connectionIds) { return new HubClientProxy(hubName, () => connectionIds.ToList()); }
    }

    /// <summary>
    /// SignalR's Hub also has a Groups property for adding and removing connections from groups;
    /// this stub has no groups at all.
    /// </summary>
    public abstract class Hub : IDisposable
    {
        public HubCallerContext Context { get; set; }
        public IHubCallerConnectionContext<dynamic> Clients { get; set; }
        public string HubName => GetType().Name;

        internal void Attach(string connectionId, IPrincipal user)
        {
            Context = new HubCallerContext(connectionId, user);
            Clients = new HubCallerConnectionContext(HubName, connectionId);
        }

        public virtual Task OnConnected() { return Task.FromResult(0); }
        /// <summary>
        /// SignalR's base Hub.OnDisconnected only returns a completed task, and the framework drops
        /// the connection itself. Here the base method is what removes the connection from HubHost.
        /// An override that does not call base therefore leaves the connection listed, and it keeps
        /// getting the calls sent to All and Others.
        /// </summary>
        public virtual Task OnDisconnected(bool stopCalled)
        {
            if (Context != null) HubHost.Disconnect(HubName, Context.ConnectionId);
            return Task.FromResult(0);
        }
        public virtual Task OnReconnected() { return Task.FromResult(0); }

        public void Dispose() { Dispose(true); }
        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>
    /// The plain hub host's HTTP face (map it to "signalr/*"). A client first connects
    /// (?op=connect&amp;hub=Name&amp;connectionId=Id; OnConnected runs), calls hub methods
    /// (?op=invoke&amp;hub=Name&amp;connectionId=Id&amp;method=M&amp;arg=..&amp;arg=..; string arguments
    /// converted to the method's parameter types), polls the calls made to it (?op=poll&amp;connectionId=Id;
    /// a JSON array of {hub, method, args}) and disconnects (?op=disconnect; OnDisconnected(true)).
    /// </summary>
    public class HubHttpHandler : System.Web.IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(System.Web.HttpContext context)
        {
            var q = context.Request.Params;
            string op = (q["op"] ?? "").ToLowerInvariant();
            string connectionId = q["connectionId"];
            if (string.IsNullOrEmpty(connectionId))
            {
                context.Response.StatusCode = 400;
                context.Response.Write("connectionId missing");
                return;
            }
            context.Response.ContentType = "application/json";
            if (op == "poll")
            {
                context.Response.Write(ToJson(HubHost.TakePending(connectionId)));
                return;
            }
            Type hubType = FindHub(q["hub"]);
            if (hubType == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Write("\"no hub " + Escape(q["hub"]) + "\"");
                return;
            }
            var hub = (Hub)Activator.CreateInstance(hubType);
            hub.Attach(connectionId, context.User);
            HubHost.Register(hub.HubName, connectionId);
            try
            {
                object result = null;
                switch (op)
                {
                    case "connect": hub.OnConnected().Wait(); break;
                    case "reconnect": hub.OnReconnected().Wait(); break;
                    case "disconnect": hub.OnDisconnected(true).Wait(); break;
                    case "invoke": result = Invoke(hub, q["method"], q.GetValues("arg") ?? new string[0]); break;
                    default:
                        context.Response.StatusCode = 400;
                        context.Response.Write("\"unknown op\"");
                        return;
                }
                context.Response.Write(result == null ? "null" : "\"" + Escape(result.ToString()) + "\"");
            }
            finally
            {
                hub.Dispose();
            }
        }

        private static object Invoke(Hub hub, string method, string[] args)
        {
            var m = hub.GetType().GetMethods().FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length && x.DeclaringType != typeof(Hub));
            if (m == null) throw new System.Web.HttpException(404, "No hub method " + method + " with " + args.Length + " arguments");
            var ps = m.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = Nullable.GetUnderlyingType(ps[i].ParameterType) ?? ps[i].ParameterType;
                values[i] = t == typeof(string) || t == typeof(object) ? args[i]
                    : string.IsNullOrEmpty(args[i]) ? null
                    : t.IsEnum ? Enum.Parse(t, args[i]) : Convert.ChangeType(args[i], t, System.Globalization.CultureInfo.InvariantCulture);
            }
            object r = m.Invoke(hub, values);
            if (r is Task task)
            {
                task.Wait();
                var p = task.GetType().GetProperty("Result");
                r = p?.GetValue(task, null);
            }
            return r;
        }

        private static Type FindHub(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException x) { types = x.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                var t2 = types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract);
                if (t2 != null) return t2;
            }
            return null;
        }

        private static string ToJson(IList<HubClientCall> calls)
        {
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < calls.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"hub\":\"").Append(Escape(calls[i].HubName)).Append("\",\"method\":\"").Append(Escape(calls[i].Method)).Append("\",\"args\":[");
                var a = calls[i].Args ?? new object[0];
                for (int j = 0; j < a.Length; j++)
                {
                    if (j > 0) sb.Append(',');
                    object v = a[j];
                    if (v == null) sb.Append("null");
                    else if (v is bool b) sb.Append(b ? "true" : "false");
                    else if (v is int || v is long || v is double || v is decimal || v is float || v is short)
                        sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    else sb.Append('"').Append(Escape(v.ToString())).Append('"');
                }
                sb.Append("]}");
            }
            return sb.Append(']').ToString();
        }

        private static string Escape(string s)
        {
            if (s == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace System.Web.Routing
{
    public static class SignalRRouteExtensions
    {
        /// <summary>Serves the hubs at "signalr/..." through the plain host's HubHttpHandler (map it before the MVC routes).</summary>
        public static RouteBase MapHubs(this RouteCollection routes)
        {
            var route = new HubRoute();
            routes.Add("signalr.hubs", route);
            return route;
        }

        /// <summary>Takes requests only: links to controllers are never made through it.</summary>
        private class HubRoute : Route
        {
            public HubRoute() : base("signalr/{*operation}", new HubRouteHandler()) { }

            public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values) => null;
        }

        private class HubRouteHandler : IRouteHandler
        {
            public IHttpHandler GetHttpHandler(RequestContext requestContext) => new Microsoft.AspNet.SignalR.HubHttpHandler();
        }
    }
}

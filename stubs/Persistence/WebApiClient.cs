// Stand-in for the modelling framework's Web API persistence client (not available here): talks to
// a server's persistence controller (MDriven.Persistence.WebApi) over HTTP. Requests are POSTs of
// an argument object to <base address>/<action>, answered by a result object (both serialized by
// MDriven.Net.Http.HttpContentSerializer). Login_Args/Login_Result are the login exchange.
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using Eco.DataRepresentation;
using Eco.Persistence;
using Eco.Services;
using MDriven.Net.Http;

namespace MDriven.WebApi.Client
{
    [DataContract]
    public class Login_Args
    {
        [DataMember] public string User { get; set; }
        [DataMember] public string Password { get; set; }
    }

    [DataContract]
    public class Login_Result
    {
        /// <summary>"ok" when the login was accepted.</summary>
        [DataMember] public string Result { get; set; }
    }

    [DataContract]
    public class Fetch_Args
    {
        [DataMember] public ObjectIdList IdList { get; set; }
        [DataMember] public int[] MemberIdList { get; set; }
    }

    [DataContract]
    public class Fetch_Result
    {
        [DataMember] public Datablock Datablock { get; set; }
    }

    [DataContract]
    public class Update_Args
    {
        [DataMember] public Datablock Datablock { get; set; }
        [DataMember] public UpdatePrecondition Precondition { get; set; }
    }

    [DataContract]
    public class Update_Result
    {
        [DataMember] public IdTranslationList TranslationList { get; set; }
        [DataMember] public int Version { get; set; }
        [DataMember] public SyncVersion SyncVersion { get; set; }
        [DataMember] public UpdateResult Result { get; set; }
    }

    public static class WEBAPIProxy
    {
        /// <summary>
        /// POSTs args to the action (relative to client.BaseAddress) and returns the answer read
        /// as resultType. A failure status throws with the server's reason.
        /// </summary>
        public static object GenericSend(HttpClient client, string action, object args, Type resultType)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));
            var content = HttpContentSerializer.ToContent(args);
            using (var response = client.PostAsync(action, content).Result)
            {
                if (!response.IsSuccessStatusCode)
                    throw new WebException("Web API call " + action + " failed: " + (int)response.StatusCode + " " + response.ReasonPhrase);
                return HttpContentSerializer.FromContent(response.Content, resultType);
            }
        }
    }

    /// <summary>
    /// Hands out persistence mappers that save and fetch through a server's Web API (Uri = the
    /// controller's address, e.g. https://server/api/A0_WebApi). Logs in with ServerUserName and
    /// ServerPassword before the first call.
    /// </summary>
    public class PersistenceMapperWEBAPIClient
    {
        private readonly object _lock = new object();
        private HttpClient _client;
        private string _clientUri;

        public string Uri { get; set; }
        public string ServerUserName { get; set; }
        public string ServerPassword { get; set; }

        public IPersistenceMapper GetPersistenceMapper(ITypeSystemService typeSystemService) => new WebApiPersistenceMapper(this);

        public void ReturnPersistenceMapper(IPersistenceMapper persistenceMapper)
        {
        }

        internal object Send(string action, object args, Type resultType)
        {
            HttpClient client;
            lock (_lock)
            {
                if (_client == null || _clientUri != Uri)
                {
                    _client?.Dispose();
                    var baseUri = (Uri ?? "").TrimEnd('/') + "/";
                    _client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new System.Uri(baseUri) };
                    _clientUri = Uri;
                    if (!string.IsNullOrEmpty(ServerUserName))
                    {
                        var login = (Login_Result)WEBAPIProxy.GenericSend(_client, "Login", new Login_Args { User = ServerUserName, Password = ServerPassword }, typeof(Login_Result));
                        if (login == null || login.Result != "ok")
                        {
                            _client.Dispose();
                            _client = null;
                            throw new WebException("Login at " + Uri + " failed for " + ServerUserName);
                        }
                    }
                }
                client = _client;
            }
            return WEBAPIProxy.GenericSend(client, action, args, resultType);
        }

        private class WebApiPersistenceMapper : IPersistenceMapper
        {
            private readonly PersistenceMapperWEBAPIClient _owner;

            public WebApiPersistenceMapper(PersistenceMapperWEBAPIClient owner) { _owner = owner; }

            public void Fetch(ObjectIdList idList, out Datablock datablock, int[] memberIdList)
            {
                var result = (Fetch_Result)_owner.Send("Fetch", new Fetch_Args { IdList = idList, MemberIdList = memberIdList }, typeof(Fetch_Result));
                datablock = result?.Datablock ?? new Datablock();
            }

            public void Update(Datablock datablock, UpdatePrecondition precondition, out IdTranslationList translationList, out int version, out SyncVersion syncVersion, out UpdateResult result)
            {
                var answer = (Update_Result)_owner.Send("Update", new Update_Args { Datablock = datablock, Precondition = precondition }, typeof(Update_Result));
                translationList = answer?.TranslationList ?? new IdTranslationList();
                version = answer?.Version ?? 0;
                syncVersion = answer?.SyncVersion;
                result = answer?.Result ?? new UpdateResult { Success = false, Message = "No answer from " + _owner.Uri };
            }
        }
    }
}

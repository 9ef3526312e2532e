/*
 * Verifies signed configuration pushes for an admin service and exports Eco object lists to XML.
 * PortalPush first checks an RSA signature over the settings XML against the embedded public key.
 * It then acts on the first recognised child of the root: init, evolve, restart, model revert or
 * sample, usage guid, or else a user/password/expiry block. That last block resets or creates a
 * user, writes shared-secret and email settings, and tightens global security flags. Each helper
 * borrows its own admin EcoSpace, commits with UpdateDatabase and returns it in a finally block.
 * KeyAttributeDictionary lets ExportObjectsToXml write object references as key-attribute values
 * instead of raw ids.
 */
using Eco.ObjectRepresentation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eco.UmlRt;
using System.Xml.Linq;
using System.ServiceModel.Activation;
using Eco.Cache;
using Eco.Framework.DefaultImpl;
using Eco.Framework;
using Eco.DataRepresentation;
using System.Security.Cryptography;
using System.Xml;
using Eco.Persistence;
using Eco.Handles;
using Eco.Services;
using Eco.Web.AspProviders;

namespace AppCompleteGeneric
{
    /// <summary>
    /// Allowed lets the service run whether or not the host turns ASP.NET compatibility mode on.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class ServiceAdminTurnkey : IServiceAdminTurnkey
    {
        /// <summary>
        /// RSA public key in .NET XML key format, loaded by Verify. A pushed signature passes only
        /// if it was made with the matching private key.
        /// </summary>
        static string _publicKey = "<RSAKeyValue><Modulus>xcLzdfbeYsgWlGWq1tb+3FSXjVzfiXScJdMP21YZZrWZ3V1KxH1Q84LO9qcvlYglZN/Qy/3Glxtl2vDuS5Rc+n71k7th3d6bxhjKzjgllizjpcWabXmwA6FYEeyAfSIMEMCeFLcgxgySL99uSESglTYDRz8OWxC+Gqxu6+SJz4c=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Always answers with a status string, because every exception is caught and turned into
        /// text. The if-chain sets precedence: a document with both init1 and restart runs only the
        /// init1 branch.
        /// </summary>
        public string PortalPush(PortalPushConfiguration configuration)
        {
            // Holds the last stage reached. The catch block reports it so a failure can be placed
            // inside this method.
            string debugStep = "00";
            try
            {
                // Parsing starts only after the signature check, so unsigned or altered settings
                // are never read.
                if (Verify(configuration))
                {
                    debugStep = "00PassedVerify";
                    // Malformed XML makes Parse throw, and the catch below reports it with
                    // debugStep "00PassedVerify".
                    XDocument doc = XDocument.Parse(configuration.PortalSettings);
                    if (doc.Root != null)
                    {
                        debugStep = "00passedDocRoot";
                        if (doc.Root.Element("init1") != null)
                        {
                            debugStep = "00InInit1";
                            // The admin database is created only if none exists, then SSL
                            // configuration mode is entered. The creation result is echoed in the
                            // reply.
                            string ans = AppCompleteGeneric.admin.CommonServer.CreateAdminDB_OnlyIfNoneExists();
                            admin.CommonServer.EnterSSLConfigMode();
                            return "Init1 " + ans;
                        }
                        if (doc.Root.Element("evolveadmin") != null)
                        {
                            debugStep = "01Evolve";
                            return "evolveadmin " + AppCompleteGeneric.admin.CommonServer.EvolveAdminDB();
                        }
                        if (doc.Root.Element("restart") != null)
                        {
                            debugStep = "00InRestart";
                            return "restart " + AppCompleteGeneric.admin.CommonServer.RestartMDrivenServer("Portal request restart");
                        }
                        if (doc.Root.Element("resetbacktodemo") != null)
                        {
                            debugStep = "00InResetBack";
                            var model = doc.Root.Element("resetbacktodemo").Value;
                            // The element text picks the model: exactly "default" reverts, and any
                            // other text is passed on as a sample model name.
                            if (model == "default")
                                return "Reverting back to default model " + AppCompleteGeneric.admin.CommonServer.RevertBackToDefaultModel();
                            else
                                return "Appplying sample " + model + AppCompleteGeneric.admin.CommonServer.ApplySampleModel(model);
                        }
                        if (doc.Root.Element("setgsguid") != null)
                        {
                            debugStep = "00InSetGuid";
                            // If the setgsguid element lacks a gsguid attribute, Attribute returns
                            // null and .Value throws. The catch reports that with step
                            // "00InSetGuid".
                            var gsguid = doc.Root.Element("setgsguid").Attribute("gsguid").Value;
                            AppCompleteGeneric.admin.LogUsage.SetNewGSGuid(gsguid);
                            return "LogUsage.SetNewGSGuid " + gsguid;
                        }


                        // Absent elements leave these empty, and the user branch below needs all
                        // three to be non-empty.
                        string user = "";
                        string newpwd = "";
                        string until = "";
                        if (doc.Root.Element("user") != null)
                            user = doc.Root.Element("user").Value;
                        if (doc.Root.Element("newpwd") != null)
                            newpwd = doc.Root.Element("newpwd").Value;
                        if (doc.Root.Element("valid") != null)
                            until = doc.Root.Element("valid").Value;

                        // These stay empty when their elements are missing. DoOtherSettings still
                        // writes sharedSecret, so a push without SharedSecret sets it to an empty
                        // string.
                        string sharedSecret = "";
                        string emailFrom = "";
                        string emailHost = "";
                        string emailHostPort = "";
                        string emailHostPWD = "";
                        string emailHostSSL = "";
                        debugStep = "00PriorReadingValues";
                        if (doc.Root.Element("SharedSecret") != null)
                            sharedSecret = doc.Root.Element("SharedSecret").Value;
                        if (doc.Root.Element("EmailFrom") != null)
                            emailFrom = doc.Root.Element("EmailFrom").Value;
                        if (doc.Root.Element("EmailHost") != null)
                            emailHost = doc.Root.Element("EmailHost").Value;
                        if (doc.Root.Element("EmailHostPort") != null)
                            emailHostPort = doc.Root.Element("EmailHostPort").Value;
                        if (doc.Root.Element("EmailHostPWD") != null)
                            emailHostPWD = doc.Root.Element("EmailHostPWD").Value;
                        if (doc.Root.Element("EmailHostSSL") != null)
                            emailHostSSL = doc.Root.Element("EmailHostSSL").Value;

                        string SettingsInfo = "";
                        string f = "";

                        debugStep = "09BeforeIf";

                        // If any of the three values is empty, or the date is unparsable or not in
                        // the future, nothing is changed. That includes the email and
                        // shared-secret settings, and the method still returns "Settings applied".
                        if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(newpwd) && !string.IsNullOrEmpty(until))
                        {
                            debugStep = "10";
                            DateTime untilDt;
                            // TryParse uses the current culture, so the accepted date format
                            // depends on the server's culture settings.
                            if (DateTime.TryParse(until, out untilDt))
                            {
                                // Compares against local server time; a valid value equal to or
                                // earlier than now skips every change.
                                if (untilDt > DateTime.Now)
                                {
                                    // The admin database is evolved before any settings are
                                    // written; its result text is discarded here.
                                    AppCompleteGeneric.admin.CommonServer.EvolveAdminDB();

                                    // DoOtherSettings borrows and commits its own EcoSpace, so its
                                    // changes are saved even if the user steps below fail.
                                    f = DoOtherSettings(sharedSecret, emailFrom, emailHost, emailHostPort, emailHostPWD, emailHostSSL);

                                    debugStep = "20";

                                    // The space is activated before use and always handed back in
                                    // the finally block, including on early return or exception.
                                    var borrow = AppCompleteAdminEcoSpace.Borrow(true);
                                    try
                                    {
                                        borrow.Active = true;

                                        // The membership provider is wired to the borrowed space
                                        // and initialised with an empty configuration. Application
                                        // name "/" matches the one EnsureSecuritySettings gives
                                        // new role users.
                                        var aur = new EcoMembershipProvider();
                                        aur.InjectEcoSpaceFromOutSide(borrow);
                                        aur.Initialize("EcoMembershipProvider", new System.Collections.Specialized.NameValueCollection());
                                        aur.ApplicationName = "/";

                                        // A null result means no such user, which sends control to
                                        // the create branch below.
                                        var userObj = aur.GetUser(user);

                                        System.Web.Security.MembershipUser us = null;

                                        if (userObj != null)
                                            us = userObj.ConvertToMembershipUser();

                                        debugStep = "30";

                                        if (us != null)
                                        {
                                            debugStep = "40";
                                            // A locked-out user is unlocked before the password
                                            // change. Both results and the lock state read
                                            // afterwards go into the reply.
                                            if (us.IsLockedOut)
                                            {
                                                f += " user was locked out";
                                                var u = us.UnlockUser();
                                                f += " unlock returned:" + u.ToString();

                                                var il = us.IsLockedOut;
                                                f += " IsLockedOut:" + il.ToString();
                                            }
                                            debugStep = "50";
                                            // ResetPassword supplies a fresh current password,
                                            // which is passed as the old one, so the new password
                                            // is set without knowing the existing one.
                                            var p = us.ChangePassword(us.ResetPassword(), newpwd);
                                            f += " pwdset:" + p.ToString();
                                            debugStep = "60";
                                            // Fills SettingsInfo with a line-by-line report of the
                                            // role and global-settings work.
                                            EnsureSecuritySettings(us, out SettingsInfo);
                                            debugStep = "70";
                                        }
                                        else
                                        {
                                            debugStep = "80CreateUser";
                                            System.Web.Security.MembershipCreateStatus status;
                                            // The new user is created approved, with a fixed email
                                            // and empty question and answer. The returned status
                                            // is not inspected.
                                            us = aur.CreateUser(user, newpwd, "turnkey@turnkey.turnkey", "", "", true, "", out status);
                                            EnsureSecuritySettings(us, out SettingsInfo);
                                            // Returns at once, so the shared "Settings applied"
                                            // ending is not used for a newly created user.
                                            return SettingsInfo + f + "User did not exist - created";
                                        }
                                    }
                                    finally
                                    {
                                        AppCompleteAdminEcoSpace.BorrowedReturn(borrow);
                                    }
                                }
                            }
                        }
                        // Also reached when the user block was skipped; SettingsInfo and f are
                        // empty in that case.
                        return SettingsInfo + f + "Settings applied";
                    }
                    return "Could not read setting";
                }
                return "Settings not correctly signed by portal";
            }
            catch (Exception ex)
            {
                // The reply carries the exception message, the last debugStep and the stack trace,
                // separated by CRLF.
                return "Problem in portalpush " + ex.Message + "\r\nerrorinfo" + debugStep + "\r\n" + ex.StackTrace;
            }
        }

        /// <summary>
        /// Writes the shared secret and optional email settings onto the first ACApplication whose
        /// databaseIdentity is 'A0', then commits. Any exception becomes the returned text, so a
        /// failure here never stops PortalPush.
        /// </summary>
        private string DoOtherSettings(string sharedSecret, string emailFrom, string emailHost, string emailHostPort, string emailHostPWD, string emailHostSSL)
        {
            string rv = "No Email settings applied";
            try
            {
                var borrow = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    borrow.Active = true;

                    // If no application matches, nothing is written, nothing is committed and the
                    // default message is returned.
                    var appList = borrow.GetOclService().Evaluate("ACApplication.allinstances->select(databaseIdentity='A0')").GetAsIList<ACApplication>();
                    if (appList.Count > 0)
                    {
                        appList[0].SharedSecret = sharedSecret;

                        // Email fields change only when a host is given; the shared secret is
                        // written either way.
                        if (!string.IsNullOrEmpty(emailHost))
                        {
                            appList[0].EmailFrom = emailFrom;
                            appList[0].EmailHost = emailHost;
                            int i;
                            // A port that is not an integer, such as "" or "abc", leaves the
                            // stored port unchanged.
                            if (int.TryParse(emailHostPort, out i))
                                appList[0].EmailHostPort = i;
                            appList[0].EmailHostPWD = emailHostPWD;
                            // Only a case-insensitive "true" enables SSL; "yes" or "1" give false.
                            // A null value would throw and be reported as the message.
                            appList[0].EmailHostSSL = emailHostSSL.ToLower() == "true";
                            // Default credentials are switched off so the host password written
                            // above is used.
                            appList[0].EmailUseDefaultCredentials = false;
                            rv = "Email settings UPDATED!";
                        }

                        // Commits even when only the shared secret changed.
                        borrow.UpdateDatabase();
                    }
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(borrow);
                }
            }
            catch (Exception e)
            {
                rv = e.Message;
            }

            return rv;
        }

        /// <summary>
        /// Gives the user the SuperAdmin role if missing, then turns off registration and requires
        /// identification for admin and services. Progress lines build up in the out parameter.
        /// Exceptions are appended with the last step instead of being thrown.
        /// </summary>
        private void EnsureSecuritySettings(System.Web.Security.MembershipUser us, out string ensuresettingsinfo)
        {
            string debugStep = "x00";
            ensuresettingsinfo = "";
            try
            {
                var borrow = AppCompleteAdminEcoSpace.Borrow(true);
                try
                {
                    borrow.Active = true;

                    debugStep = "x10";
                    // The role check goes through the configured Roles provider, not through the
                    // borrowed space used for the changes below.
                    if (!System.Web.Security.Roles.Provider.IsUserInRole(us.UserName, "SuperAdmin"))
                    {
                        ensuresettingsinfo += "User not superadmin\r\n";
                        ASP_User user = null;
                        // Loads every ASP_User and filters in memory on an exact name match; only
                        // the first match is used.
                        var userList = borrow.GetOclService().Evaluate("ASP_User.allinstances")
                                             .GetAsIList<ASP_User>()
                                             .Where(x => x.Name == us.UserName)
                                             .ToList();
                        if (userList.Count > 0)
                        {
                            user = userList[0];
                            if (user.RoleUser == null)
                            {
                                // A missing role-user record is created in this same space, with
                                // application "/" and the user's name, and saved by the
                                // UpdateDatabase below.
                                ensuresettingsinfo += "User missing RoleUser - creating\r\n";
                                var ru = new ASP_RoleUser(borrow);
                                ru.ApplicationName = "/";
                                ru.UserName = user.Name;
                            }

                            // Roles are ensured before the lookup so the SuperAdmin query can find
                            // the role.
                            admin.CommonServer.EnsureRoles(borrow);

                            var roleList = borrow.GetOclService().Evaluate("ASP_Role.allinstances->select(name='SuperAdmin')")
                                                 .GetAsIList<ASP_Role>();

                            if (roleList.Count > 0)
                            {
                                ensuresettingsinfo += "Adding SuperAdmin role\r\n";
                                // Only the first role named SuperAdmin is added.
                                user.RoleUser.Roles.Add(roleList[0]);
                            }
                            else
                            {
                                ensuresettingsinfo += "Role SuperAdmin not found\r\n";
                            }
                        }
                        else
                        {
                            ensuresettingsinfo += "User not found:" + us.UserName + "\r\n";
                        }
                    }
                    else
                    {
                        ensuresettingsinfo += "User already superadmin\r\n";
                    }

                    // The global flags are set whatever the outcome of the role steps above.
                    var gset = borrow.GetOclService()
                        .Evaluate("GlobalSettings.oclSingleton")
                        .GetValue<GlobalSettings>();

                    gset.TurnOffRegistration = true;
                    gset.AdminRequireIdentification = true;
                    gset.ServicesRequireIdentification = true;

                    debugStep = "x90";
                    // One commit saves the role changes and the global flags together.
                    borrow.UpdateDatabase();
                    debugStep = "x100";

                    ensuresettingsinfo += "EnsureSecuritySettings executed successfully\r\n";
                }
                finally
                {
                    AppCompleteAdminEcoSpace.BorrowedReturn(borrow);
                }
            }
            catch (Exception ex)
            {
                ensuresettingsinfo += ex.Message + "\r\n" + debugStep;
            }
        }


        #region Make settings

        /// <summary>
        /// Hashes PortalSettings with SHA1 over its UTF-16 little-endian bytes and checks the
        /// base64 signature as PKCS#1 v1.5. The signer must hash the same UTF-16 bytes or
        /// verification fails. Invalid base64 throws FormatException, which PortalPush catches.
        /// </summary>
        private bool Verify(PortalPushConfiguration configuration)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(_publicKey);
            RSAPKCS1SignatureDeformatter RSADeformatter = new RSAPKCS1SignatureDeformatter(rsa);
            RSADeformatter.SetHashAlgorithm("SHA1");
            SHA1Managed SHhash = new SHA1Managed();
            if (RSADeformatter.VerifySignature(SHhash.ComputeHash(new UnicodeEncoding().GetBytes(configuration.PortalSettings)), Convert.FromBase64String(configuration.PortalSignatureOfSettings)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

    }

    /// <summary>
    /// Base for import/export classes, giving subclasses read access to a shared
    /// type-to-key-attribute map.
    /// </summary>
    public class ImportExportBase
    {
        private readonly KeyAttributeDictionary keyAttributes;

        protected KeyAttributeDictionary KeyAttributes
        {
            get { return keyAttributes; }
        }

        public ImportExportBase(KeyAttributeDictionary keyAttributes)
        {
            this.keyAttributes = keyAttributes;
        }

    }

    /// <summary>
    /// Maps a class type to the name of the attribute that identifies its instances.
    /// </summary>
    public class KeyAttributeDictionary : Dictionary<Type, string>
    {
        /// <summary>
        /// Walks from t up through its base types to the first one with an entry. A hit on an
        /// ancestor is also stored under t, so the dictionary grows as lookups happen. For example,
        /// with only Base mapped, a lookup for Derived stores Derived under the same name. If no
        /// type up to object is mapped, it throws.
        /// </summary>
        public string KeyAttributeForType(Type t)
        {
            Type ct = t;
            // ct becomes null after object's base type; it is checked first, as ContainsKey(null) throws.
            while (ct != null && !ContainsKey(ct))
                ct = ct.BaseType;

            if (ct != null)
            {
                string sa = this[ct];

                if (t != ct)
                    this[t] = sa;

                return sa;
            }
            else
            {
                throw new Exception("No key attribute defined for class " + t.Name);
            }
        }

    }


    public class ExportObjectsToXml : ImportExportBase
    {
        /// <summary>
        /// Turns object ids met during datablock conversion into XML reference nodes, resolving
        /// them through the cache and the object representation provider.
        /// </summary>
        private class IdConverter
        {
            private readonly ICache cache;
            private readonly IObjectRepresentationProvider orp;
            public KeyAttributeDictionary keyAttributes;

            public IdConverter(ICache cache, IObjectRepresentationProvider orp, KeyAttributeDictionary keyAttributes)
            {
                this.cache = cache;
                this.orp = orp;
                this.keyAttributes = keyAttributes;
            }

            /// <summary>
            /// With key attributes configured, it writes the object's key-attribute value and that
            /// value's CLR type name. Without them, it writes the UML class name and the raw id
            /// key.
            /// </summary>
            public void converter_IdToNode(ObjectId id, XElement node)
            {
                Locator l = cache.GetEnsuredLocatorById(id);
                IObject o = orp.IObjectForLocator(l);

                if (!o.Deleted)
                {
                    if (keyAttributes.Count > 0)
                    {
                        // Once any key attribute is configured, every referenced type needs one,
                        // or a base type with one, or KeyAttributeForType throws.
                        string a = keyAttributes.KeyAttributeForType(o.AsObject.GetType());
                        object so = o.Properties[a].AsObject;
                        node.Add(new XAttribute("Type", so.GetType().Name));
                        node.Value = so.ToString();
                    }
                    else
                    {
                        node.Add(new XAttribute("Type", o.UmlClass.Name));
                        node.Value = id.Key.ToString();
                    }
                }
                else
                {
                    // For a deleted object, RemoveAll clears every child and attribute of the
                    // parent element, not only this node.
                    node.Parent.RemoveAll();
                }
            }

        }

        public ExportObjectsToXml(KeyAttributeDictionary keyAttributes)
            : base(keyAttributes)
        {
        }

        /// <summary>
        /// Loads the listed objects, reads their delayed-fetch attributes and collects locators. It
        /// then builds a datablock from the cache and converts it to XML, with IdConverter writing
        /// the references.
        /// </summary>
        public System.Xml.Linq.XDocument Export(IObjectList list)
        {
            ICache myCache = list.ServiceProvider.GetEcoService<ICache>();
            var myORP = list.ServiceProvider.GetEcoService<IObjectRepresentationProvider>();

            List<Locator> locators = new List<Locator>();
            // Ensures all objects in the list are fetched before their features are read.
            list.EnsureObjects();

            foreach (var obj in list)
            {
                foreach (IStructuralFeature ft in obj.UmlClass.AllStructuralFeatures)
                {
                    if (ft is IAttribute && ((ft as IAttribute)).IsDelayedFetch)
                    {
                        // The value is read only for its side effect, so delayed-fetch attributes
                        // are loaded before the datablock is built from the cache.
                        var v = obj.Properties[ft].AsObject;
                    }
                }
                locators.Add(myORP.LocatorForIObject(obj.ObjectInstance));
            }

            Datablock block = PersistenceHandlerImpl.BuildBlockForUpdate(myCache, locators, true, true);

            IdConverter idconv = new IdConverter(myCache, myORP, KeyAttributes);

            // The converter uses the type system of the list's own service provider.
            DatablockConverter converter = new DatablockConverter(list.ServiceProvider.GetEcoService<Eco.Services.ITypeSystemService>().TypeSystem);

            converter.IdToNodeEvent += new DatablockConverter.IdToNodeHandler(idconv.converter_IdToNode);

            // The filter below accepts every feature, so no structural feature is left out of the
            // export.
            converter.ExportFeatureFilter += new DatablockConverter.ExportFeatureFilterHandler(converter_ExportFeatureFilter);

            return converter.ConvertToXml(block, false);
        }

        bool converter_ExportFeatureFilter(IStructuralFeature sf)
        {            
            return true;
        }

    }
    
}

// Stand-in for the modelling framework's ASP.NET providers (not available here): the user and role
// classes of the admin model (ASP_User, ASP_Role, ASP_RoleUser) and membership and role providers
// over them. Passwords are kept as salt + ":" + Base64(SHA-256(salt + password)).
// A provider works in an EcoSpace injected with InjectEcoSpaceFromOutSide, or else borrows one of
// the type named by its "ecoSpaceType" configuration attribute from Eco.Web.PoolHandler.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Security;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;

namespace Eco.Web.AspProviders
{
    public class ASP_User : EcoModelObject
    {
        public ASP_User(IEcoServiceProvider serviceProvider) : base(serviceProvider)
        {
            ApplicationName = "/";
            IsApproved = true;
            CreationDate = DateTime.Now;
        }

        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public string Email { get; set; }
        public string Comment { get; set; }
        public string Password { get; set; }
        public string PasswordSalt { get; set; }
        public string PasswordQuestion { get; set; }
        public string PasswordAnswer { get; set; }
        public bool IsApproved { get; set; }
        public bool IsLockedOut { get; set; }
        public int FailedPasswordAttemptCount { get; set; }
        public DateTime? CreationDate { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? LastActivityDate { get; set; }
        public DateTime? LastPasswordChangedDate { get; set; }
        public DateTime? LastLockoutDate { get; set; }

        /// <summary>The role holder of the same user name (derived).</summary>
        public ASP_RoleUser RoleUser
        {
            get
            {
                var ext = ServiceProvider?.GetExtentService();
                return ext?.AllInstances<ASP_RoleUser>().FirstOrDefault(r => string.Equals(r.UserName, Name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The roles of the user (derived, through RoleUser).</summary>
        public IEcoList<ASP_Role> Roles
        {
            get { return RoleUser?.Roles ?? new EcoList<ASP_Role>(); }
        }

        public MembershipUser ConvertToMembershipUser(string providerName = null)
        {
            try
            {
                string name = providerName;
                if (name == null || Membership.Providers[name] == null)
                    name = Membership.Provider?.Name;
                return new MembershipUser(name, Name, Name, Email, PasswordQuestion, Comment, IsApproved, IsLockedOut,
                    CreationDate ?? DateTime.MinValue, LastLoginDate ?? DateTime.MinValue, LastActivityDate ?? DateTime.MinValue,
                    LastPasswordChangedDate ?? DateTime.MinValue, LastLockoutDate ?? DateTime.MinValue);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class ASP_Role : EcoModelObject
    {
        public ASP_Role(IEcoServiceProvider serviceProvider) : base(serviceProvider)
        {
            ApplicationName = "/";
        }

        public string Name { get; set; }
        public string ApplicationName { get; set; }
    }

    /// <summary>The roles of one user name.</summary>
    public class ASP_RoleUser : EcoModelObject
    {
        public ASP_RoleUser(IEcoServiceProvider serviceProvider) : base(serviceProvider)
        {
            ApplicationName = "/";
            Roles = new EcoList<ASP_Role>();
        }

        public string UserName { get; set; }
        public string ApplicationName { get; set; }
        public IEcoList<ASP_Role> Roles { get; set; }
    }

    public class CheckAllowedToRegisterArgs : EventArgs
    {
        public CheckAllowedToRegisterArgs(EcoSpace ecoSpace, string userName, string email)
        {
            EcoSpace = ecoSpace;
            UserName = userName;
            Email = email;
        }

        public EcoSpace EcoSpace { get; }
        public string UserName { get; }
        public string Email { get; }
        public bool YesOkToAddNewUser { get; set; } = true;
    }

    /// <summary>Getting the EcoSpace a provider works in, and the password hashing.</summary>
    internal sealed class ProviderSpace
    {
        private EcoSpace injected;
        private Type ecoSpaceType;

        public void Inject(EcoSpace es) { injected = es; }

        public void Configure(NameValueCollection config)
        {
            string t = config?["ecoSpaceType"];
            if (!string.IsNullOrEmpty(t))
                ecoSpaceType = Type.GetType(t, false) ?? Eco.Web.UI.WebControls.EcoSpaceManager.FindType(t);
        }

        /// <summary>Runs the work in the provider's EcoSpace and saves what it changed.</summary>
        public TResult Use<TResult>(Func<EcoSpace, TResult> work)
        {
            EcoSpace es = injected;
            bool borrowed = false;
            if (es == null)
            {
                if (ecoSpaceType == null)
                    throw new ProviderException("The provider has no EcoSpace: set ecoSpaceType in its configuration");
                es = PoolHandler.GetPool().GetEcoSpace(ecoSpaceType);
                borrowed = es != null;
                if (es == null)
                    throw new ProviderException("Could not get an EcoSpace of type " + ecoSpaceType);
            }
            try
            {
                if (!es.Active) es.Active = true;
                TResult r = work(es);
                if (es.GetDirtyListService()?.HasDirtyObjects() == true)
                    es.UpdateDatabase();
                return r;
            }
            finally
            {
                if (borrowed) PoolHandler.GetPool().ReturnEcoSpace(es);
            }
        }

        public static List<T> All<T>(EcoSpace es) where T : class
        {
            var ext = es.GetExtentService();
            return ext == null ? new List<T>() : ext.AllInstances<T>().ToList();
        }

        public static ASP_User FindUser(EcoSpace es, string name)
        {
            return All<ASP_User>(es).FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static string Hash(string salt, string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes((salt ?? "") + (password ?? ""))));
        }

        public static string NewSalt()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b);
        }

        public static void SetPassword(ASP_User u, string password)
        {
            u.PasswordSalt = NewSalt();
            u.Password = u.PasswordSalt + ":" + Hash(u.PasswordSalt, password);
            u.LastPasswordChangedDate = DateTime.Now;
        }

        public static bool CheckPassword(ASP_User u, string password)
        {
            if (u == null || string.IsNullOrEmpty(u.Password)) return false;
            // the salt travels in Password, so a copied Password keeps working (older rows: salt on the user)
            int colon = u.Password.IndexOf(':');
            return colon > 0 ? u.Password.Substring(colon + 1) == Hash(u.Password.Substring(0, colon), password) : u.Password == Hash(u.PasswordSalt, password);
        }
    }

    public class EcoMembershipProvider : MembershipProvider
    {
        private readonly ProviderSpace space = new ProviderSpace();
        private string providerName = "EcoMembershipProvider";

        /// <summary>Raised before a user is created; a handler can refuse it.</summary>
        public static event EventHandler<CheckAllowedToRegisterArgs> OnCheckAllowedToRegister;

        public void InjectEcoSpaceFromOutSide(EcoSpace ecoSpace) { space.Inject(ecoSpace); }

        public override void Initialize(string name, NameValueCollection config)
        {
            providerName = string.IsNullOrEmpty(name) ? providerName : name;
            space.Configure(config);
            var clean = new NameValueCollection();
            if (config?["description"] != null) clean["description"] = config["description"];
            base.Initialize(providerName, clean);
        }

        public override string ApplicationName { get; set; } = "/";
        public override bool EnablePasswordRetrieval => false;
        public override bool EnablePasswordReset => true;
        public override bool RequiresQuestionAndAnswer => false;
        public override int MaxInvalidPasswordAttempts => 10;
        public override int PasswordAttemptWindow => 10;
        public override bool RequiresUniqueEmail => false;
        public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Hashed;
        public override int MinRequiredPasswordLength => 1;
        public override int MinRequiredNonAlphanumericCharacters => 0;
        public override string PasswordStrengthRegularExpression => "";

        /// <summary>The user object of that name, or null.</summary>
        public ASP_User GetUser(string username)
        {
            return space.Use(es => ProviderSpace.FindUser(es, username));
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            MembershipCreateStatus st = MembershipCreateStatus.Success;
            var res = space.Use(es =>
            {
                if (string.IsNullOrEmpty(username)) { st = MembershipCreateStatus.InvalidUserName; return null; }
                if (string.IsNullOrEmpty(password) || password.Length < MinRequiredPasswordLength) { st = MembershipCreateStatus.InvalidPassword; return null; }
                var args = new CheckAllowedToRegisterArgs(es, username, email);
                OnCheckAllowedToRegister?.Invoke(this, args);
                if (!args.YesOkToAddNewUser) { st = MembershipCreateStatus.UserRejected; return null; }
                if (ProviderSpace.FindUser(es, username) != null) { st = MembershipCreateStatus.DuplicateUserName; return null; }
                var u = new ASP_User(es)
                {
                    Name = username,
                    Email = email,
                    PasswordQuestion = passwordQuestion,
                    PasswordAnswer = passwordAnswer,
                    IsApproved = isApproved,
                    ApplicationName = ApplicationName
                };
                ProviderSpace.SetPassword(u, password);
                return u;
            });
            status = st;
            return res?.ConvertToMembershipUser(providerName);
        }

        public override bool ValidateUser(string username, string password)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, username);
                if (u == null || !u.IsApproved || u.IsLockedOut) return false;
                if (ProviderSpace.CheckPassword(u, password))
                {
                    u.FailedPasswordAttemptCount = 0;
                    u.LastLoginDate = DateTime.Now;
                    u.LastActivityDate = u.LastLoginDate;
                    return true;
                }
                u.FailedPasswordAttemptCount++;
                if (u.FailedPasswordAttemptCount >= MaxInvalidPasswordAttempts)
                {
                    u.IsLockedOut = true;
                    u.LastLockoutDate = DateTime.Now;
                }
                return false;
            });
        }

        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, username);
                if (u == null || !ProviderSpace.CheckPassword(u, oldPassword) || string.IsNullOrEmpty(newPassword)) return false;
                ProviderSpace.SetPassword(u, newPassword);
                return true;
            });
        }

        public override string ResetPassword(string username, string answer)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, username);
                if (u == null) throw new ProviderException("No user " + username);
                string pwd = Guid.NewGuid().ToString("N").Substring(0, 12);
                ProviderSpace.SetPassword(u, pwd);
                return pwd;
            });
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, username);
                if (!ProviderSpace.CheckPassword(u, password)) return false;
                u.PasswordQuestion = newPasswordQuestion;
                u.PasswordAnswer = newPasswordAnswer;
                return true;
            });
        }

        public override string GetPassword(string username, string answer)
        {
            throw new ProviderException("Passwords are stored hashed and cannot be retrieved");
        }

        public override void UpdateUser(MembershipUser user)
        {
            if (user == null) return;
            space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, user.UserName);
                if (u != null)
                {
                    u.Email = user.Email;
                    u.Comment = user.Comment;
                    u.IsApproved = user.IsApproved;
                }
                return u;
            });
        }

        public override bool UnlockUser(string userName)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, userName);
                if (u == null) return false;
                u.IsLockedOut = false;
                u.FailedPasswordAttemptCount = 0;
                return true;
            });
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            return GetUser(providerUserKey as string, userIsOnline);
        }

        /// <summary>
        /// The userIsOnline flag is ignored here, so looking a user up never changes
        /// LastActivityDate, whereas ASP.NET's MembershipProvider.GetUser is meant to stamp the
        /// user's last-activity time when that flag is true.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            return GetUser(username)?.ConvertToMembershipUser(providerName);
        }

        public override string GetUserNameByEmail(string email)
        {
            return space.Use(es => ProviderSpace.All<ASP_User>(es).FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))?.Name);
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            return space.Use(es =>
            {
                var u = ProviderSpace.FindUser(es, username);
                if (u == null) return false;
                if (deleteAllRelatedData) u.RoleUser?.AsIObject().Delete();
                u.AsIObject().Delete();
                return true;
            });
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            return Collect(u => true, pageIndex, pageSize, out totalRecords);
        }

        public override int GetNumberOfUsersOnline()
        {
            var since = DateTime.Now.AddMinutes(-Membership.UserIsOnlineTimeWindow);
            return space.Use(es => ProviderSpace.All<ASP_User>(es).Count(u => u.LastActivityDate > since));
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return Collect(u => Like(u.Name, usernameToMatch), pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return Collect(u => Like(u.Email, emailToMatch), pageIndex, pageSize, out totalRecords);
        }

        private MembershipUserCollection Collect(Func<ASP_User, bool> filter, int pageIndex, int pageSize, out int totalRecords)
        {
            var all = space.Use(es => ProviderSpace.All<ASP_User>(es).Where(filter).ToList());
            totalRecords = all.Count;
            var res = new MembershipUserCollection();
            foreach (var u in all.Skip(Math.Max(0, pageIndex) * Math.Max(1, pageSize)).Take(Math.Max(1, pageSize)))
            {
                var mu = u.ConvertToMembershipUser(providerName);
                if (mu != null) res.Add(mu);
            }
            return res;
        }

        /// <summary>SQL LIKE with % as wildcard, case-insensitive.</summary>
        internal static bool Like(string value, string pattern)
        {
            if (value == null) return false;
            if (string.IsNullOrEmpty(pattern)) return true;
            string rx = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(value, rx, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    public class EcoRoleProvider : RoleProvider
    {
        private readonly ProviderSpace space = new ProviderSpace();

        public void InjectEcoSpaceFromOutSide(EcoSpace ecoSpace) { space.Inject(ecoSpace); }

        public override void Initialize(string name, NameValueCollection config)
        {
            space.Configure(config);
            var clean = new NameValueCollection();
            if (config?["description"] != null) clean["description"] = config["description"];
            base.Initialize(string.IsNullOrEmpty(name) ? "EcoRoleProvider" : name, clean);
        }

        public override string ApplicationName { get; set; } = "/";

        private static ASP_Role FindRole(EcoSpace es, string name)
        {
            return ProviderSpace.All<ASP_Role>(es).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static ASP_RoleUser EnsureRoleUser(EcoSpace es, string userName)
        {
            var ru = ProviderSpace.All<ASP_RoleUser>(es).FirstOrDefault(r => string.Equals(r.UserName, userName, StringComparison.OrdinalIgnoreCase));
            return ru ?? new ASP_RoleUser(es) { UserName = userName };
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Any(r => string.Equals(r, roleName, StringComparison.OrdinalIgnoreCase));
        }

        public override string[] GetRolesForUser(string username)
        {
            return space.Use(es =>
            {
                var ru = ProviderSpace.All<ASP_RoleUser>(es).FirstOrDefault(r => string.Equals(r.UserName, username, StringComparison.OrdinalIgnoreCase));
                return ru == null ? new string[0] : ru.Roles.Where(r => r != null).Select(r => r.Name).ToArray();
            });
        }

        public override void CreateRole(string roleName)
        {
            space.Use(es => FindRole(es, roleName) ?? new ASP_Role(es) { Name = roleName, ApplicationName = ApplicationName });
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            return space.Use(es =>
            {
                var role = FindRole(es, roleName);
                if (role == null) return false;
                var holders = ProviderSpace.All<ASP_RoleUser>(es).Where(ru => ru.Roles.Contains(role)).ToList();
                if (throwOnPopulatedRole && holders.Count > 0)
                    throw new ProviderException("Role " + roleName + " has users");
                foreach (var ru in holders) ru.Roles.Remove(role);
                role.AsIObject().Delete();
                return true;
            });
        }

        public override bool RoleExists(string roleName)
        {
            return space.Use(es => FindRole(es, roleName) != null);
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            space.Use(es =>
            {
                foreach (var u in usernames ?? new string[0])
                {
                    var ru = EnsureRoleUser(es, u);
                    foreach (var rn in roleNames ?? new string[0])
                    {
                        var role = FindRole(es, rn);
                        if (role == null) throw new ProviderException("No role " + rn);
                        if (!ru.Roles.Contains(role)) ru.Roles.Add(role);
                    }
                }
                return true;
            });
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            space.Use(es =>
            {
                foreach (var ru in ProviderSpace.All<ASP_RoleUser>(es).Where(r => usernames != null && usernames.Contains(r.UserName, StringComparer.OrdinalIgnoreCase)))
                    foreach (var role in ru.Roles.Where(r => r != null && roleNames != null && roleNames.Contains(r.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                        ru.Roles.Remove(role);
                return true;
            });
        }

        public override string[] GetUsersInRole(string roleName)
        {
            return space.Use(es => ProviderSpace.All<ASP_RoleUser>(es)
                .Where(ru => ru.Roles.Any(r => r != null && string.Equals(r.Name, roleName, StringComparison.OrdinalIgnoreCase)))
                .Select(ru => ru.UserName).ToArray());
        }

        public override string[] GetAllRoles()
        {
            return space.Use(es => ProviderSpace.All<ASP_Role>(es).Select(r => r.Name).ToArray());
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            return GetUsersInRole(roleName).Where(u => EcoMembershipProvider.Like(u, usernameToMatch)).ToArray();
        }
    }
}

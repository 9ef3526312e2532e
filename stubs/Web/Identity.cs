// Stand-in for ASP.NET Identity (Microsoft.AspNet.Identity, not served here): the one extension
// the code uses, the user name of an identity.
using System.Security.Principal;

namespace Microsoft.AspNet.Identity
{
    public static class IdentityExtensions
    {
        public static string GetUserName(this IIdentity identity)
        {
            return identity == null || !identity.IsAuthenticated ? null : identity.Name;
        }
    }
}

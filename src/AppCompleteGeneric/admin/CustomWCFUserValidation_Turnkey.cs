/*
 * A WCF user-name validator whose Validate body is empty, so it never throws and every user name
 * and password pass.
 */
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace AppCompleteGeneric.admin
{
    public class CustomWCFUserValidation_Turnkey : UserNamePasswordValidator
    {
        public CustomWCFUserValidation_Turnkey() : base() { }

        public override void Validate(string userName, string password)
        {
        }
    }
}

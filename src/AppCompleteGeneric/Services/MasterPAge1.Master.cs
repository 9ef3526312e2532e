/*
 * Code-behind for a nested master page that only declares the content placeholder its markup
 * provides.
 */
using System.Runtime.Serialization.Json;
using AppCompleteGeneric;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.Services
{
    public class NestedMasterPageASPWECPOF : System.Web.UI.MasterPage
    {
        protected ContentPlaceHolder ContentPlaceHolder2;
    }
 }

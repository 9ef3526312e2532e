using AppCompleteGeneric;
using Eco.MVC;
using System;
using System.Web;
using System.Web.Mvc;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using MDriven.Core;
using Eco.Handles;
using Eco.Web.Providers;
using Eco.Web.Providers.Model;
using Eco.ViewModel.Runtime;

namespace AppCompleteGeneric.Controllers
{
    public class Data_AdminController : DataController
    {
        public Data_AdminController()
            : base()
        {
            EcoSpaceProvider = new TheAdminEcoSpaceProvider();
        }
        protected override void UpdateInfoAboutConnection()
        {
            ViewBag.InfoAboutConnection = " Version " + AppCompleteAdminEcoSpace.BuildDate();


        }
    }
}

/*
 * Serves the generic data views against the admin eco space and shows its build date as connection
 * info.
 */
using AppCompleteGeneric;
using Eco.MVC;
using System;
using System.Web;
using System.Web.Mvc;
using Eco.UmlRt;
using Eco.ObjectRepresentation;
using Eco.Handles;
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
            // The label is " Version " followed by BuildDate(), keeping the leading space.
            ViewBag.InfoAboutConnection = " Version " + AppCompleteAdminEcoSpace.BuildDate();


        }
    }
}

/*
 * Abstract MVC controller that maps view names to ECO viewmodels, generating a viewmodel on demand
 * when none is defined under the resolved name. It also sets tile and button colors in ViewBag
 * from the model class's Eco.DefaultColor tagged value. Display and Seeker first call the
 * subclass's UpdateInfoAboutConnection and then delegate to the base display. Seeker builds an
 * "MDrAF_<id>_Seeker" view name. GetOnlineVMClass refreshes the looked-up viewmodel's members and
 * colors before it is used.
 */
using System;
using System.Windows;
using System.Web.Security;
using System.Web.Mvc;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.Persistence;
using Eco.Web;
using Eco.Web.Providers.ViewModel;
using Eco.ViewModel.Runtime;
using AppCompleteGeneric;
using Eco.MVC;
using AppCompleteGeneric.Controllers;

namespace AppCompleteGeneric.Controllers
{
	public abstract class DataController : Eco.MVC.ModelDrivenControllerBase<AppCompleteAdminEcoSpace>
	{
		/// <summary>
		/// Each subclass supplies this; Display and Seeker call it before any rendering.
		/// </summary>
		protected abstract void UpdateInfoAboutConnection();
		public ActionResult Index()
		{
			return View();
		}

        #region Part used to parse non standard viewnames into viewmodels
        /// <summary>
        /// Without an object, only names shaped "MDrAF_&lt;class&gt;_Seeker" get special handling,
        /// and the given name is always returned unchanged; with an object, the result depends on
        /// the name's "_ML_" part or "StateButtons_StateAndTriggers_" prefix, else a per-class
        /// default.
        /// </summary>
        protected override string PlugPointForMVCAutoFormCreation(string targetViewName, IEcoObject ecoObject)
        {
            string vmname;
            if (ecoObject == null)
            {
                if (targetViewName.StartsWith("MDrAF_") && targetViewName.EndsWith("_Seeker"))
                {
                    int l = "MDrAF_".Length;
                    int l2 = "_Seeker".Length;
                    // The class name lies between the 6-character prefix and the 7-character
                    // suffix, e.g. "MDrAF_Person_Seeker" yields "Person".
                    string cname = targetViewName.Substring(l, targetViewName.Length - l - l2);

                    ViewModelRTCreator vmcreator = ViewModelDefinitionsInApplication.ViewModelFromName(targetViewName, EcoSpace);

                    if (vmcreator == null)
                    {
                        ViewModelXmlSeekerBasedOnType reporter = new ViewModelXmlSeekerBasedOnType() { MaxFetch = 25 };
                        IClass iclass = EcoSpace.TypeSystem.GetClassifierByName(cname) as IClass;
                        // An unknown class name becomes an HTTP 404 rather than a generic error.
                        if (iclass == null)
                            throw new System.Web.HttpException(404, "No class named " + cname);
                        int maxTiles = -1;
                        // Classes with more than 30 structural features pass a tile limit of 30;
                        // otherwise -1 is passed.
                        if (iclass.AllStructuralFeatures.Count > 30)
                            maxTiles = 30; //works well with testdata of 50 cols

                        // The seeker is generated under targetViewName itself, so the name
                        // returned below refers to it.
                        reporter.GetAutoFormSeekerForTypeReturnName(EcoSpace, iclass, targetViewName, maxTiles);
                    }

                }

                return targetViewName;
            }
            vmname = "MDrAF_" + ecoObject.AsIObject().UmlClass.Name;
            // Only the text after the first "_ML_" is used, e.g. "X_ML_Orders" on a Person object
            // gives "MDrAF_Person_ML_Orders".
            string[] valueparts = targetViewName.Split(new[] { "_ML_" }, StringSplitOptions.RemoveEmptyEntries);
            if (valueparts.Length > 1)
            {
                vmname += "_ML_" + valueparts[1];
                ViewModelRTCreator vmcreator = ViewModelDefinitionsInApplication.ViewModelFromName(vmname, EcoSpace);
                if (vmcreator == null)
                {
                    var vmgenerator = new ViewModelXmlSimplifiedBasedOnType();
                    vmname = vmgenerator.CreateAndReturnNameForMultiLink(ecoObject.AsIObject().UmlClass, EcoSpace, valueparts[1], vmname);
                }

            }
            else if (targetViewName.StartsWith("StateButtons_StateAndTriggers_"))
            {
                // State-button viewmodels keep the requested name unless the generator returns
                // another.
                vmname = targetViewName;
                ViewModelRTCreator vmcreator = ViewModelDefinitionsInApplication.ViewModelFromName(targetViewName, EcoSpace);
                if (vmcreator == null)
                {
                    var vmgenerator = new ViewModelXmlSimplifiedBasedOnType();
                    vmname = vmgenerator.CreateAndReturnNameForStates(ecoObject.AsIObject().UmlClass, EcoSpace, targetViewName);
                }
            }
            else
            {
                ViewModelRTCreator vmcreator = ViewModelDefinitionsInApplication.ViewModelFromName(vmname, EcoSpace);
                if (vmcreator == null)
                {
                    bool useTiles = false;
                    int maxTiles = -1;
                    // Wide classes (over 30 structural features) are generated as tiles, at most
                    // 10.
                    if (ecoObject.AsIObject().UmlClass.AllStructuralFeatures.Count > 30)
                    {
                        useTiles = true;
                        maxTiles = 10;
                    }
                    var vmgenerator = new ViewModelXmlSimplifiedBasedOnType();
                    vmname = vmgenerator.CreateAndReturnName(ecoObject.AsIObject().UmlClass, EcoSpace, vmname, useTiles, maxTiles);
                }
            }

            return vmname;
        }

        /// <summary>
        /// The base lookup returning null is turned into an exception naming the view.
        /// </summary>
        protected override VMClass GetOnlineVMClass(string viewName, string id)
        {
            VMClass vmClass = base.GetOnlineVMClass(viewName, id);
            if (vmClass == null)
                throw new Exception("No viewmodel named " + viewName);

            int diffColumns;
            // Members are brought in line with the model before colors are applied.
            vmClass.EnsureMembersAreUpToDate(out diffColumns);
            UpdateColorBasedOnType(vmClass);

            return vmClass;
        }

        public void UpdateColorBasedOnType(VMClass vm)
        {
            // 100/255 rounds to 0.39 and 40/255 to 0.16; the comma-to-dot replacement keeps the
            // CSS value valid under cultures that use a decimal comma.
            var tilesOpacity = Math.Round(100.0 / 255, 2).ToString().Replace(',', '.');
            var buttonsOpacity = Math.Round(40.0 / 255, 2).ToString().Replace(',', '.');

            /* Defaults */
            ViewBag.BackColor = $"rgba({230},{21},{0},{tilesOpacity})";
            ViewBag.LightBackColor = $"rgba({230},{21},{0},{buttonsOpacity})";
            // The default red colors set above stay unless the class carries a non-empty
            // Eco.DefaultColor tag.
            if (vm != null && vm.ViewModelClass != null && vm.ViewModelClass.IClass != null)
            {
                ViewBag.WidthStyle = "overflow:auto;";
                if (vm.ViewModelClass.IClass is IClass vmclass)
                {
                    string val = vmclass.TaggedValues.ValueForTag("Eco.DefaultColor", "");
                    if (!string.IsNullOrEmpty(val))
                    {
                        // The tag must hold a decimal integer; int.Parse throws otherwise.
                        int col = int.Parse(val);

                        // Example: 3368652 (0x3366CC) gives r=51, g=102, b=204, so BackColor
                        // becomes "rgba(51,102,204,0.39)".
                        int r = (col & 0xFF0000) / 0x10000;
                        int g = (col & 0xFF00) / 0x100;
                        int b = (col & 0xFF);
                        string colBasis = string.Format("rgba({0},{1},{2},", (byte)r, (byte)g, (byte)b);

                        ViewBag.BackColor = colBasis + tilesOpacity + ")";
                        ViewBag.LightBackColor = colBasis + buttonsOpacity + ")";
                    }
                }
            }

        }
        #endregion
		[Authorize]
		public override ActionResult Display(string view, string id)
		{
			// Runs before the base display resolves and renders the view.
			UpdateInfoAboutConnection();
			return base.Display(view, id);
		}

		[Authorize]
		public ActionResult Seeker(string id)
		{
			UpdateInfoAboutConnection();
			string viewname = "MDrAF_" + id + "_Seeker";
			// "$null$" is passed as the id for the seeker view.
			return Display(viewname, "$null$");
		}

	}

}

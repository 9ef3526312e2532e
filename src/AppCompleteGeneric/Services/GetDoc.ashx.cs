/*
 * Serves browsable HTML documentation for one application's model from a cached DocCache of
 * screens, model elements and diagram images. ProcessRequest picks one page from the query string
 * in the priority order vm, diagram, class, image, and otherwise shows an index. Each page writer
 * appends into a shared StringBuilder wrapped in an html/body shell. The image branch instead
 * writes bytes directly and returns before the shell is sent. Every generated link starts from
 * _url, which carries the app parameter so navigation stays within the same cache.
 */
using System;
using System.Web;
using Eco.Handles;
using Eco.Persistence;
using Eco.UmlRt;
using Eco.UmlRt.Impl;
using MDriven.MDrivenServer;
using AppCompleteGeneric.admin;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using Eco.Actions.Runtime;
using System.Web.UI;
using System.Web.UI.WebControls;
using Modlr;


namespace AppCompleteGeneric.Services
{
    public class GetDoc : IHttpHandler
    {
        /// <summary>
        /// Per-request state set in ProcessRequest before any page writer runs. IsReusable is
        /// false, so instances are not shared between requests.
        /// </summary>
        string _url = "";
        public void ProcessRequest(HttpContext context)
        {

            String app = context.Request.Params["app"];
            String viewmodelname = context.Request.Params["vm"];
            String diagram = context.Request.Params["diagram"];
            String classname = context.Request.Params["class"];
            String image = context.Request.Params["image"];
            // A null cache means documentation for this app is not ready yet, and the user is
            // asked to retry.
            ServicesLogic.DocCache dc = ServicesLogic.GetDocCache(app);

            _url = "./GetDoc.ashx?app=" + HttpUtility.UrlEncode(app);

            context.Response.ContentType = "text/html";
            var sb = new System.Text.StringBuilder();
            sb.Append("<html xmlns='http://www.w3.org/1999/xhtml'><head><title></title></head><body>");
            if (dc == null)
            {
                sb.Append("<h1>Documentation is being created, please wait and try again</h1>");
            }
            else if (viewmodelname != null)
            {
                DoViewModelPage(dc, viewmodelname, sb, context);
            }
            else if (diagram != null)
            {
                DoDiagramPage(dc, diagram, sb, context);
            }
            else if (classname != null)
            {
                DoClassPage(dc, classname, sb, context);
            }
            else if (image != null)
            {
                // Returns before the closing tags and the final Write, so the response body holds
                // only the image bytes; the HTML already in sb is discarded.
                DoImage(dc, image, sb, context);
                return;
            }
            else
            {
                DoIndexPage(dc, sb, context);
            }

            sb.Append("</body></html>");

            context.Response.Write(sb.ToString());
        }

        void DoImage(ServicesLogic.DocCache dc, string imageguid, System.Text.StringBuilder sb, HttpContext context)
        {
            context.Response.ContentType = "image/jpeg";
            // Images are keyed by screen id, matching the image links built by the diagram and
            // view model pages.
            if (dc.imagesById.ContainsKey(imageguid))
            {
                var imageBytes = dc.imagesById[imageguid];
                context.Response.OutputStream.Write(imageBytes, 0, imageBytes.Length);
            }
            else
                context.Response.Write("Image not found");
        }

        void DoIndexPage(ServicesLogic.DocCache dc, System.Text.StringBuilder sb, HttpContext context)
        {
            sb.Append("<h1>Diagrams</h1><p/>");
            int count = 0;
            // ViewModel screens link with vm= and all other screens link with diagram=. The
            // ViewModels heading is emitted once, just before the first ViewModel link.
            foreach (Screen s in dc.screensByName.Values)
            {
                if (s.kindofscreen == "ViewModel")
                {
                    if (count == 0)
                        sb.Append("<h1>ViewModels</h1><p/>");
                    // The name is URL-encoded inside the query, and the whole URL is then
                    // attribute-encoded, so names with quotes or ampersands still give valid
                    // links.
                    sb.Append("<a href='" + HttpUtility.HtmlAttributeEncode(_url + "&vm=" + HttpUtility.UrlEncode(s.presentationname)) + "'>" + HttpUtility.HtmlEncode(s.presentationname + " " + s.kindofscreen) + "</a><p/>");
                    count++;
                }
                else
                    sb.Append("<a href='" + HttpUtility.HtmlAttributeEncode(_url + "&diagram=" + HttpUtility.UrlEncode(s.presentationname)) + "'>" + HttpUtility.HtmlEncode(s.presentationname + " " + s.kindofscreen) + "</a><p/>");
            }
        }

        void DoClassPage(ServicesLogic.DocCache dc, string classname, System.Text.StringBuilder sb, HttpContext context)
        {
            // Linear scan in which the first model element with a matching name wins.
            // DocumentationHtml is appended without encoding because it is already HTML.
            foreach (ThingInModel t in dc.thingsinModel.Values)
            {
                if (t.name == classname)
                {
                    sb.Append("<h1>" + HttpUtility.HtmlEncode(t.name) + "</h1><p/>");
                    sb.Append(t.DocumentationHtml + "<p/>");
                    return;
                }
            }
            sb.Append("not found: " + HttpUtility.HtmlEncode(classname));
        }

        void DoDiagramPage(ServicesLogic.DocCache dc, string diagname, System.Text.StringBuilder sb, HttpContext context)
        {
            if (dc.screensByName.ContainsKey(diagname))
            {
                Screen s = dc.screensByName[diagname];
                // usemap binds the image to the map named areas below, whose rectangles make each
                // placed element clickable.
                sb.Append("<img src='" + HttpUtility.HtmlAttributeEncode(_url + "&image=" + HttpUtility.UrlEncode(s.id)) + "' usemap='#areas'/>");
                sb.Append("<map name='areas'>");
                foreach (ThingOnScreen t in s.ThingOnScreen)
                {
                    string url = _url;
                    // Placed classes, diagrams and view models link to their own pages; any other
                    // kind keeps _url alone and so links back to the index.
                    if (t.kind == "PlacedClass")
                        url = url + "&class=" + HttpUtility.UrlEncode(t.presentationname);
                    else if (t.kind == "PlacedDiagram")
                        url = url + "&diagram=" + HttpUtility.UrlEncode(t.presentationname);
                    else if (t.kind == "PlacedViewModel")
                        url = url + "&vm=" + HttpUtility.UrlEncode(t.presentationname);
                    // Coords are left,top,right,bottom: for example x=10, y=20, width=100,
                    // height=40 gives 10,20,110,60.
                    sb.Append("<area shape='rect' coords='" + string.Format("{0},{1},{2},{3}", t.x, t.y, t.width + t.x, t.height + t.y) + "' alt='" + HttpUtility.HtmlAttributeEncode(t.presentationname) + "' href='" + HttpUtility.HtmlAttributeEncode(url) + "'>");

                }
                sb.Append("</map>");

                sb.Append("<p/>");
                foreach (ThingOnScreen t in s.ThingOnScreen)
                {
                    sb.Append(HttpUtility.HtmlEncode(t.presentationname) + "<p/>");
                    // Screen elements without a matching model entry are listed by name with no
                    // documentation.
                    if (dc.thingsinModel.ContainsKey(t.idThingInModel))
                    {
                        sb.Append(dc.thingsinModel[t.idThingInModel].DocumentationHtml + "<p/>");
                    }
                }


            }
            else
            {
                sb.Append("not found: " + HttpUtility.HtmlEncode(diagname));
            }

        }

        void DoViewModelPage(ServicesLogic.DocCache dc, string viewmodelname, System.Text.StringBuilder sb, HttpContext context)
        {
            if (dc.screensByName.ContainsKey(viewmodelname))
            {
                Screen s = dc.screensByName[viewmodelname];
                // Same layout as the diagram page but without an image map, so the picture is not
                // clickable.
                sb.Append("<img src='" + HttpUtility.HtmlAttributeEncode(_url + "&image=" + HttpUtility.UrlEncode(s.id)) + "' />");

                sb.Append("<p/>");
                foreach (ThingOnScreen t in s.ThingOnScreen)
                {
                    sb.Append(HttpUtility.HtmlEncode(t.presentationname) + "<p/>");
                    if (dc.thingsinModel.ContainsKey(t.idThingInModel))
                    {
                        sb.Append(dc.thingsinModel[t.idThingInModel].DocumentationHtml + "<p/>");
                    }
                }


            }
            else
            {
                sb.Append("not found: " + HttpUtility.HtmlEncode(viewmodelname));
            }

        }


        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}

using System;
using System.Linq;
using System.Web;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.Web.UI.WebControls;

namespace AppCompleteGeneric.Services
{
    /// <summary>
    /// Serves a picture held in an attribute of a stored object, as linked by the ViewModel control
    /// (ViewModelImplementorAspNet2.SetValueInImageUrl, "~/GetImage.ashx") and by
    /// Services/PictureLoad.aspx. The id parameter is "ecospacetypename-externalid-attributename",
    /// the same form GetReport.ashx takes. The bytes are sent with the image type they start with;
    /// an unknown object, attribute or empty value gives an empty answer.
    /// </summary>
    public class GetImage : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string id = context.Request.QueryString["id"];
            if (id == null)
                throw new ArgumentException("No parameter specified");

            string[] dataparams = id.Split('-');
            if (dataparams.Length != 3)
                throw new ArgumentException("The id must be ecospacetypename-externalid-attributename");

            string ecospacetypename = dataparams[0];
            string objid = dataparams[1];
            string attributename = dataparams[2];

            EcoSpaceManager esm = new EcoSpaceManager();
            esm.EcoSpaceTypeName = ecospacetypename;
            EcoSpace ecospace = esm.EcoSpace;

            byte[] picture = null;
            IObject io = EcoServiceHelper.GetExternalIdService(ecospace).ObjectForId(objid);
            if (io != null)
            {
                IStructuralFeature feature = null;
                foreach (IStructuralFeature f in io.UmlClass.AllStructuralFeatures)
                {
                    if (f is IAttribute && string.Equals(f.Name, attributename, StringComparison.OrdinalIgnoreCase))
                    {
                        feature = f;
                        break;
                    }
                }
                if (feature != null)
                    picture = io.Properties[feature].AsObject as byte[];
            }
            esm.Dispose();

            context.Response.Clear();
            if (picture != null && picture.Length > 0)
            {
                context.Response.ContentType = ImageContentType(picture);
                context.Response.OutputStream.Write(picture, 0, picture.Length);
            }
            context.Response.Flush();
        }

        /// <summary>
        /// The MIME type by the first bytes of the picture: PNG, GIF, BMP, otherwise JPEG.
        /// </summary>
        internal static string ImageContentType(byte[] data)
        {
            if (data.Length >= 4 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
                return "image/png";
            if (data.Length >= 3 && data[0] == (byte)'G' && data[1] == (byte)'I' && data[2] == (byte)'F')
                return "image/gif";
            if (data.Length >= 2 && data[0] == (byte)'B' && data[1] == (byte)'M')
                return "image/bmp";
            return "image/jpeg";
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}

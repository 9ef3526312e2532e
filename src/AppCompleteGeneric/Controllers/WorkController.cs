/*
 * Serves the image for a known timing id as JPEG. An unknown id gets a zero-byte response with the
 * same content type.
 */
using AppCompleteGeneric.admin;
using System.IO;
using System.Web.Mvc;

namespace AppCompleteGeneric.Controllers
{
    public class WorkController : Controller
    {
        public ActionResult GetWorkImg(string id)
        {
            if (LogUsage.Timings.ContainsKey(id))
            {

                MemoryStream stream = CommonServer.CreateAndWriteImageToStream(id);
                return File(stream, "image/jpeg");
            }
            else
                return File(new MemoryStream(), "image/jpeg");
        }
    }
}

/*
 * Serves a 900 by 40 JPEG timeline of recorded work points for the timing name given in the id
 * query parameter. ProcessRequest reads the finished and ongoing point arrays from the shared
 * LogUsage.Timings dictionary. DoOneIntervall then draws the finished points as strokes over five
 * windows that end now, running from ten hours down to one minute, each in its own colour and
 * six-pixel band, with ongoing points drawn over the one-minute band. An unknown id gives an empty
 * response, and a missing id throws.
 */
using AppCompleteGenericCommon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Web;

namespace AppCompleteGeneric.admin
{
  	public class GetWorkImage : IHttpHandler
    {
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            string timingName;
            if (context.Request.QueryString["id"] != null)
                timingName = context.Request.QueryString["id"];
            else
                throw new ArgumentException("No parameter specified");
            if (LogUsage.Timings.ContainsKey(timingName))
            {
                WorkPoint[] list;
                WorkPoint[] listOngoing;
                // Both array references are read under the same lock on Timings so they come from
                // one consistent entry; the drawing then runs outside the lock.
                lock (LogUsage.Timings)
                {
                    list = LogUsage.Timings[timingName].List;
                    listOngoing = LogUsage.Timings[timingName].ListOngoing;
                }
                context.Response.ContentType = "image/jpeg";
                int w = 900;
                int h = 40;
                using (Bitmap bm = new Bitmap(w, h))
                {
                    using (Graphics g = Graphics.FromImage(bm))
                    {
                        g.Clear(Color.WhiteSmoke);
                        var last = DateTime.Now;
                        DoOneIntervall(list, w, g, new Pen(Color.Blue) { Width = 3 }, 0, DateTime.Now.AddHours(-10), last, false);
                        DoOneIntervall(list, w, g, new Pen(Color.Green) { Width = 3 }, 6, DateTime.Now.AddHours(-2), last, false);
                        DoOneIntervall(list, w, g, new Pen(Color.DarkOrange) { Width = 3 }, 12, DateTime.Now.AddMinutes(-20), last, false);
                        DoOneIntervall(list, w, g, new Pen(Color.Orchid) { Width = 3 }, 18, DateTime.Now.AddMinutes(-5), last, false);
                        DoOneIntervall(list, w, g, new Pen(Color.Red) { Width = 3 }, 24, DateTime.Now.AddMinutes(-1), last, false);
                        DoOneIntervall(listOngoing, w, g, new Pen(Color.Crimson) { Width = 3 }, 24, DateTime.Now.AddMinutes(-1), last, true);
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bm.Save(ms, ImageFormat.Jpeg);
                            context.Response.OutputStream.Write(ms.ToArray(), 0, (int)ms.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps each point linearly across the image width, so x is w times the start offset
        /// divided by the window length. For example, a point starting 5 hours into the 10-hour
        /// window gets x = 900 * 5 / 10 = 450. The pen is disposed here, so each caller passes a
        /// new one.
        /// </summary>
        private static void DoOneIntervall(WorkPoint[] list, int w, Graphics g, Pen pen, int yoffset, DateTime first, DateTime last, bool isOnGoing)
        {
            int y = yoffset;
            double totalMilliseconds = (last - first).TotalMilliseconds;
            using (pen)
            foreach (var p in list)
            {
                // Guards against a zero or negative window, where the division would be by zero or
                // would reverse the scale.
                if (last > first)
                {
                    y++;
                    var offset = p.Start - first;
                    int x = (int)Math.Round(w * offset.TotalMilliseconds / totalMilliseconds);
                    // A zero-duration point still gets a one-pixel stroke so it stays visible.
                    int width = 1;
                    if (p.Duration > TimeSpan.Zero)
                    {
                        width = (int)Math.Round(w * p.Duration.TotalMilliseconds / totalMilliseconds);
                    }
                    g.DrawLine(pen, x, y, x + width, y);
                    // y cycles through yoffset+1 to yoffset+6 so consecutive points land on
                    // different rows, and six rows per band keep the bands at offsets 0, 6, 12, 18
                    // and 24 from overlapping.
                    if (y > yoffset + 5)
                        y = yoffset;
                }
            }
        }
    }
}

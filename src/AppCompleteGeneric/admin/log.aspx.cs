/*
 * Admin page that lists the log files returned by LogUsage as link buttons and shows the chosen
 * file's text in a div. Page_Load builds the buttons on every request. When one is clicked, its
 * Text, which is the file name, is passed to LoadLog, which reads the file and puts its contents
 * into DivToPourLogInto.
 */
using System;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ListBox = System.Web.UI.WebControls.ListBox;
using System.IO;
using System.Text;
using Eco.Web.UI.WebControls;
using Eco.Handles;

namespace AppCompleteGeneric.admin
{
    public class Log : System.Web.UI.Page
    {
        protected System.Web.UI.WebControls.Label LabelLogFile;
        protected Eco.Web.UI.WebControls.EcoSpaceManager EcoSpaceManager1;
        protected HtmlGenericControl DivToPourLogInto;
        protected System.Web.UI.WebControls.Panel linkbuttons;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = AppCompleteGenericCommon.Common.GetAppTitle();
            EcoSpaceManager1.SetEcoSpaceTypeToAvoidLookupByNameInRuntime(typeof(AppCompleteAdminEcoSpace));

            LabelLogFile.Text = "The log is written to file with log4net. The file log(s) are found here ";
            var files = LogUsage.GettheLogfilesOnTheServer();

            // The buttons are rebuilt on every load, postbacks included, because ASP.NET raises a
            // Click only for dynamic controls that exist again when the postback is processed.
            foreach (var filetxt in files)
            {
                var lb = new System.Web.UI.WebControls.LinkButton() { Text = filetxt };
                lb.Click += lb_Click;

                this.linkbuttons.Controls.Add(lb);
                linkbuttons.Controls.Add(new System.Web.UI.WebControls.Literal()
                {
                    Text = "<p/>"
                });
            }
        }

        private void lb_Click(object sender, EventArgs e)
        {
            // The button's Text is the file name from LogUsage, so it is used directly as the path
            // to open.
            this.LoadLog((sender as System.Web.UI.WebControls.LinkButton).Text);
        }

        private void LoadLog(string filename)
        {
            // FileShare.ReadWrite lets the file be opened while the logger still has it open for
            // writing.
            var fi = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bytes = new byte[fi.Length];
            fi.Read(bytes, 0, bytes.Length);
            fi.Close();
            var s = System.Text.Encoding.UTF8.GetString(bytes);
            // Setting InnerText HTML-encodes the log text, so markup inside log lines is displayed
            // rather than rendered.
            this.DivToPourLogInto.InnerText = s;
        }
    }
}

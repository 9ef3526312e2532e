/*
 * Admin start page that shows the title and version data, with buttons that switch the server
 * between SSL and non-SSL config mode.
 */
using AppCompleteGenericCommon;
using System;
using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.admin
{
    public partial class admin : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Title = Common.GetAppTitle();

            // The build label is the creation time of the running assembly file, formatted as
            // year, month and day with no separators.
            LabelVersion.Text = new FileInfo(Assembly.GetExecutingAssembly().Location).CreationTime.ToString("yyyyMMdd");

            LabelLatestVersion.Text = PeriodicActionWatcherAndHealth.GetLatestVersionInfo();

            versionLiteral.Text = "This build is of version 7.2.0.16257";
        }

        protected void ButtonUseSLLSetting_Click(object sender, EventArgs e)
        {
            CommonServer.EnterSSLConfigMode();
        }

        protected void ButtonNoSSLSettin_Click(object sender, EventArgs e)
        {
            CommonServer.EnterNonSSLConfigModeInsecure();
        }
    }
}

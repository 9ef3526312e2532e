/*
 * Admin diagnostics page where each button runs one check against the server and writes the result
 * or error into Literal1. Page_Load fills LiteralStatus with health status and shows the MDriven
 * server URL. The handlers open the embedded database, borrow and return EcoSpaces, create or
 * evolve the admin database, restart the server and list consistency remedies or diagnostics.
 * Failures go through HandleError, which prints the exception type, message and stack trace.
 */
using System;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Collections.Generic;
using Eco.Handles;
using MDriven.MDrivenServer;
using Eco.Persistence;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.admin
{
    public class InfoAndErrors : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl serverUrl;
        protected Button ButtonCreateNewDBFile;
        protected Button ButtonEvolveAdminDB;
        protected Button ButtonCheckDB;
        protected Button ButtonGetEcoSpace;
        protected Button ButtonGetA0ES;
        protected Literal LiteralStatus;
        protected Button Button1;
        protected Button ButtonZap;
        protected Button ButtonDiagnos;
        protected Button ButtonCheckConsistencyA0;
        protected Button ButtonCheckConsistencyA1;
        protected Button ButtonCheckConsistencyA2;
        protected Literal Literal1;

        protected void Page_Load(object sender, EventArgs e)
        {
            Title = AppCompleteGenericCommon.Common.GetAppTitle();
            this.LiteralStatus.Text = PeriodicActionWatcherAndHealth.GetStatusString();
            this.serverUrl.InnerText = AppCompleteGenericCommon.Common.GetMDrivenServerUrl();
        }

        protected void ButtonCheckDB_Click(object sender, EventArgs e)
        {
            // Only opens and closes a connection, which shows whether the connection string and
            // database file can be opened.
            var connection = new SqlCeConnection();
            connection.ConnectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
            try
            {
                connection.Open();
                this.Literal1.Text = "Success of open " + connection.ConnectionString;
                connection.Close();
            }
            catch (Exception ex)
            {
                this.HandleError(ex);
            }
        }

        /// <summary>
        /// Shows the exception type on the first line, then the message, then the stack trace after
        /// a blank line.
        /// </summary>
        private void HandleError(Exception ex) => this.Literal1.Text = ex.GetType().Name + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;


        protected void ButtonGetEcoSpace_Click(object sender, EventArgs e)
        {
            try
            {
                var ES = AppCompleteAdminEcoSpace.Borrow(true);
                // The finally returns the borrowed EcoSpace even when activation throws; the
                // exception then reaches the catch and is shown.
                try { ES.Active = true; }
                finally { AppCompleteAdminEcoSpace.BorrowedReturn(ES); }
                this.Literal1.Text = "Success of open AppCompleteAdminEcoSpace.Borrow";
            }
            catch (Exception ex)
            {
                this.HandleError(ex);
            }
        }

        protected void ButtonGetA0ES_Click(object sender, EventArgs e)
        {
            try
            {
                // "A0" is turned into a DatabaseIdentity, and the EcoSpace for it is obtained and
                // returned in the same way as the admin one above.
                DatabaseIdentity id = AppCompleteGenericCommon.Common.GetDatabaseIdFromString("A0");
                var ES = ServicesLogic.GetEcoSpaceX(id);
                try { ES.Active = true; }
                finally { ServicesLogic.ReturnEcoSpace(ES); }
                this.Literal1.Text = "Success of open ServicesLogic.GetEcoSpaceX('A0')";
            }
            catch (Exception ex)
            {
                this.HandleError(ex);
            }
        }

        protected void ButtonCreateNewDBFile_Click(object sender, EventArgs e)
        {
            try
            {
                var connectionString = AppCompleteGenericCommon.Common.GetConnectionStringToEmbeddedDB();
                using var engine = new SqlCeEngine(connectionString);
                // SqlCeEngine.CreateDatabase fails when the file already exists, which is why the
                // catch adds a note about an existing DatabaseCompact.sdf.
                engine.CreateDatabase();
                var persistenceMapperDb = CommonPMPBase.GetConfiguredSQLPMapper(DatabaseIdentity.Admin);
                // The admin persistence mapper writes the admin type system's schema into the new
                // file.
                persistenceMapperDb.CreateDatabaseSchema(AppCompleteAdminEcoSpace.GetTypeSystemService(), new DefaultCleanPsConfig(true));
                this.Literal1.Text = "Success of create of db file and schema";

            }
            catch (Exception ex)
            {
                this.HandleError(ex);
                this.Literal1.Text += "\r\n\r\nIf there is a DatabaseCompact.sdf file in your App_Data directory already- backup this up and remove it via file system";
            }

        }

        protected void ButtonEvolveAdminDB_Click(object sender, EventArgs e) => this.Literal1.Text = CommonServer.EvolveAdminDB();


        protected void Button1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes the restart result into LiteralStatus rather than Literal1.
        /// </summary>
        protected void ButtonZap_Click(object sender, EventArgs e) => this.LiteralStatus.Text = CommonServer.RestartMDrivenServer("Zap button pressed in UI");

        /// <summary>
        /// Returns CommonServer.ValidateDB's list through an out parameter, for the database named
        /// by "A0", "A1" or "A2".
        /// </summary>
        static void ValidateData(string dbstring, out List<string> remedies) => remedies = CommonServer.ValidateDB(dbstring);

        protected void ButtonCheckConsistencyA0_Click(object sender, EventArgs e)
        {
            ValidateData("A0", out var remedies);
            // The text is built as HTML, one remedy per line, separated by <br/>.
            this.Literal1.Text = "<br/>";
            foreach (var x in remedies) this.Literal1.Text += x + "<br/>";
        }

        protected void ButtonCheckConsistencyA1_Click(object sender, EventArgs e)
        {
            ValidateData("A1", out var remedies);
            this.Literal1.Text = "<br/>";
            foreach (var x in remedies) this.Literal1.Text += x + "<br/>";
        }

        protected void ButtonCheckConsistencyA2_Click(object sender, EventArgs e)
        {
            ValidateData("A2", out var remedies);
            this.Literal1.Text = "<br/>";
            foreach (var x in remedies) this.Literal1.Text += x + "<br/>";
        }

        protected void ButtonDiagnos_Click(object sender, EventArgs e)
        {
            this.Literal1.Text = "<br/>";
            // Each diagnostic string goes on its own line in the same HTML form as the remedy
            // lists.
            foreach (var x in LogUsage.GetDiagnostics()) this.Literal1.Text += x + "<br/>";
        }
    }

}

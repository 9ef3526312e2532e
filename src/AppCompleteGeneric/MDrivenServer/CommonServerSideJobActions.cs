using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using AppCompleteGeneric;
using AppCompleteGenericCommon;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.ViewModel.Runtime;

namespace MDriven.MDrivenServer
{
    /// <summary>One line of the log of a server-side job run, with its exception if any.</summary>
    public class LogArgs : EventArgs
    {
        public LogArgs(string log, Exception exception)
        {
            Log = log;
            Exception = exception;
        }

        public string Log { get; private set; }
        public Exception Exception { get; private set; }
    }

    /// <summary>An email a server-side job wants to send.</summary>
    public class EmailArgs : EventArgs
    {
        public EmailArgs(EmailSettings emailSettings)
        {
            EmailSettings = emailSettings;
        }

        public EmailSettings EmailSettings { get; private set; }
    }

    /// <summary>
    /// Everything needed to send one email: the SMTP host (from the application's settings) and
    /// the message (from the job's ViewModel columns). To, Cc and Bcc may hold several addresses
    /// separated by ';' or ','.
    /// </summary>
    public class EmailSettings
    {
        public string Host { get; set; }
        public int HostPort { get; set; } = 25;
        public bool HostSsl { get; set; }
        public string HostUser { get; set; }
        public string HostPwd { get; set; }
        public string From { get; set; }
        public string FromPresentation { get; set; }
        public string To { get; set; }
        public string ToPresentation { get; set; }
        public string Cc { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }

    /// <summary>Sends an email over SMTP.</summary>
    public static class Emailer
    {
        /// <summary>
        /// Sends the email; the SMTP login is HostUser (or From when no user is given) with HostPwd.
        /// A body starting with '&lt;' is sent as HTML. Failures throw.
        /// </summary>
        public static void SendEmail(EmailSettings settings)
        {
            if (settings == null)
                throw new ArgumentNullException("settings");
            if (string.IsNullOrEmpty(settings.Host))
                throw new Exception("No email host is set for the application");
            if (string.IsNullOrEmpty(settings.From))
                throw new Exception("No from address is set for the email");
            if (string.IsNullOrEmpty(settings.To))
                throw new Exception("No to address is set for the email");

            using (var message = new MailMessage())
            {
                message.From = string.IsNullOrEmpty(settings.FromPresentation)
                    ? new MailAddress(settings.From)
                    : new MailAddress(settings.From, settings.FromPresentation);
                var to = Addresses(settings.To);
                for (int i = 0; i < to.Length; i++)
                {
                    if (i == 0 && !string.IsNullOrEmpty(settings.ToPresentation))
                        message.To.Add(new MailAddress(to[i], settings.ToPresentation));
                    else
                        message.To.Add(new MailAddress(to[i]));
                }
                foreach (var cc in Addresses(settings.Cc))
                    message.CC.Add(new MailAddress(cc));
                foreach (var bcc in Addresses(settings.Bcc))
                    message.Bcc.Add(new MailAddress(bcc));
                message.Subject = settings.Subject ?? "";
                message.Body = settings.Body ?? "";
                message.IsBodyHtml = message.Body.TrimStart().StartsWith("<");

                using (var client = new SmtpClient(settings.Host, settings.HostPort))
                {
                    client.EnableSsl = settings.HostSsl;
                    client.DeliveryMethod = SmtpDeliveryMethod.Network;
                    if (!string.IsNullOrEmpty(settings.HostPwd))
                    {
                        client.UseDefaultCredentials = false;
                        client.Credentials = new NetworkCredential(string.IsNullOrEmpty(settings.HostUser) ? settings.From : settings.HostUser, settings.HostPwd);
                    }
                    client.Send(message);
                }
            }
        }

        static string[] Addresses(string list)
        {
            if (string.IsNullOrWhiteSpace(list))
                return new string[0];
            return list.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .ToArray();
        }
    }

    /// <summary>
    /// Runs a server-side job (a ViewModel whose root class has action columns) on one object:
    /// the ViewModel is made for the object, the job's variables are copied into it by name and
    /// every enabled root action is executed (EAL, email*, savefile*, kpi*, sqlimport*, seek) in
    /// one undo transaction, see PeriodicActionWatcherAndHealth.ExecuteAllRootClassActionsOnViewModel.
    /// The background watch runs its scheduled jobs through this class and a user runs one job by
    /// hand through it. While a run lasts, every CentralLogging line of this thread is also raised
    /// as OnLog, and emails go to OnSendEmail instead of being sent when it has a handler.
    /// </summary>
    public class CommonServerSideJobActions
    {
        [ThreadStatic]
        static CommonServerSideJobActions _current;

        public CommonServerSideJobActions(string context)
        {
            Context = context ?? "";
        }

        /// <summary>Who runs the job ("Watch", "ExecuteManually").</summary>
        public string Context { get; private set; }

        public event EventHandler<LogArgs> OnLog;

        /// <summary>
        /// When handled, emails of the job are given to the handler and not sent.
        /// </summary>
        public event EventHandler<EmailArgs> OnSendEmail;

        public void RunOneViewObjectCombination(ref int dirtyCount, IModifiableVariableList variables, EcoSpace ecoSpace, string viewModelName, DatabaseIdentity dbid, IEcoObject root)
        {
            var previous = _current;
            _current = this;
            var capture = OnLog != null ? Common.CaptureLogOnThisThread(RaiseLog) : null;
            var previousJob = Common.JobOnThisThread;
            // The job's lines carry its name (see Common.JobOnThisThread) and its timing is listed
            // on the work info page as a link to those lines ("slot¤job", see HomeController.LogLink).
            Common.JobOnThisThread = Common.GetDatabaseIdAsString(dbid) + ":" + viewModelName;
            try
            {
                using var timing = new Eco.Persistence.PersistenceTiming("ServerSideJob_" + Common.GetDatabaseIdAsString(dbid) + "¤" + viewModelName);
                var vc = ViewModelHelper.CreateFromViewModel(viewModelName, ecoSpace, root);
                if (vc == null)
                {
                    Common.CentralLogging("ViewModel not found: " + viewModelName);
                    return;
                }
                if (variables != null)
                    PeriodicActionWatcherAndHealth.MergeVariablesBasedOnNameFromFirstToSecond(variables, vc.ViewModelClass.ViewModel.GetIExternalVariableList());
                dirtyCount += PeriodicActionWatcherAndHealth.ExecuteAllRootClassActionsOnViewModel(ecoSpace, vc, dbid);
            }
            finally
            {
                Common.JobOnThisThread = previousJob;
                if (capture != null)
                    capture.Dispose();
                _current = previous;
            }
        }

        void RaiseLog(string message, Exception exception)
        {
            var h = OnLog;
            if (h != null)
                h(this, new LogArgs(message, exception));
        }

        /// <summary>
        /// Sends the email of a job action: to the OnSendEmail handler of the job running on this
        /// thread if it has one, otherwise through the Emailer.
        /// </summary>
        public static void SendEmail(EmailSettings settings)
        {
            var current = _current;
            if (current != null && current.OnSendEmail != null)
            {
                current.OnSendEmail(current, new EmailArgs(settings));
                return;
            }
            Emailer.SendEmail(settings);
        }
    }
}

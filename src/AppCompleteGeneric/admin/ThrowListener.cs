/*
 * A trace listener that turns Debug or Trace Fail calls, such as failed asserts, into thrown
 * exceptions. Each message is logged through CentralLogging before it is thrown.
 */
using System;
using System.Net.Mail;
using System.Diagnostics;

namespace AppCompleteGeneric.admin
{
    public class ThrowListener : TextWriterTraceListener
    {

        public override void Fail(string message) => this.Fail(message, "");

        public override void Fail(string message, string detailMessage)
        {
            // Captured inside the listener, so the trace also shows the frames of the code that
            // called Fail.
            var st = new StackTrace();

            var e = new Exception("DEBUG.ASSERT.ISSUE " + message + "\r\n" + detailMessage + "\r\n" + st.ToString());

            AppCompleteGenericCommon.Common.CentralLogging("DEBUG.ASSERT.ISSUE\r\n", e);

            // Throwing here makes a failed assert stop the current operation instead of only
            // writing text.
            throw e;
        } 
    }
}

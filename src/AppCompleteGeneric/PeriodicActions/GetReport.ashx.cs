/*
 * Serves a report as a downloadable XPS file. ProcessRequest reads the id query parameter and
 * stores the ecospace and object it names in fields. It then runs
 * HandleThisMessageAsyncInSTAThread on a separate STA thread and waits for it. That method renders
 * the named report template for the object into a fixed document, packs the result as XPS in
 * memory and writes it to the response.
 */
using System.IO;

using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.IO.Packaging;
using System.Xml.Linq;

using System.Windows.Documents;

using Eco.Report;
using Eco.Handles;
using Eco.Web.UI.WebControls;
using System.Threading;
using Eco.Services;

using System;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using Eco.ViewModel.Runtime;
using Eco.ObjectRepresentation;

namespace AppCompleteGeneric.PeriodicActions
{
	public class GetReport : IHttpHandler
	{
		#region Members
		HttpContext _context = null;

		IObject _io = null;
		EcoSpace _es = null;

		string _reportname = null;
		#endregion

		#region IHttpHandler Members

		public void ProcessRequest(HttpContext context)
		{
			_context = context;

			// Handle the id
			string id = null;

			if (_context.Request.QueryString["id"] != null)
				id = _context.Request.QueryString["id"];
			else
				throw new ArgumentException("No parameter specified");

			// The id must split on '-' into exactly three parts, for example "T-O-R": ecospace
			// type name, external object id and report name. Any other count, including a dash
			// inside one of the parts, skips all the work and leaves the response empty.
			string[] dataparams = id.Split('-');
			if (dataparams.Length == 3)
			{
				// Decode the parameters
				string ecospacetypename = dataparams[0];

				string objid = dataparams[1];

				_reportname = dataparams[2];

				EcoSpaceManager esm = new EcoSpaceManager();
				esm.EcoSpaceTypeName = ecospacetypename;

                EcoSpace ecospace = esm.EcoSpace;

				IObject io = EcoServiceHelper.GetExternalIdService(ecospace).ObjectForId(objid);

				_io = io;
				_es = ecospace;

				// An exception on the rendering thread would end the process: it is caught there and thrown here.
				Exception error = null;
				// WPF document rendering needs a single-threaded apartment, so it runs on its own
				// thread. Join keeps the request open until that thread has written the response.
				Thread t = new Thread(() => { try { this.HandleThisMessageAsyncInSTAThread(); } catch (Exception x) { error = x; } });
				t.SetApartmentState(ApartmentState.STA);
				t.Start();
				t.Join();
				// The ecospace is disposed only after the thread has finished using _es and _io.
				esm.Dispose();
				if (error != null)
					throw new HttpException(500, "The report could not be made: " + error.Message, error);
			}
		}

		public void HandleThisMessageAsyncInSTAThread()
		{
			if (_io != null)
			{
                string reportxml = ViewModelDefinitionsInApplication.ReportXmlDefFromName(_reportname, _es.GetType());

				// An unknown report name returns here, before the Flush and Close at the end of
				// the method.
				if (reportxml == null)
					return;

				XDocument xdoc = XDocument.Parse(reportxml);

				ReportTemplate rt = ReportUtilities.LoadReport(xdoc, _es, _io, null);

				// Controls
				ReportTemplateRenderer rtr = new ReportTemplateRenderer();

				// Renders into the fixed document...
				FixedDocument fixedDocument = new FixedDocument();
				rtr.RenderFixedDoc(rt, fixedDocument);

				MemoryStream memory = new MemoryStream();

				using (Package package = Package.Open(memory, FileMode.Create))
				{
					using (XpsDocument doc = new XpsDocument(package, CompressionOption.Maximum))
					{
						XpsSerializationManager rsm = new XpsSerializationManager(new XpsPackagingPolicy(doc), false);
						DocumentPaginator paginator = ((IDocumentPaginatorSource)fixedDocument).DocumentPaginator;
						rsm.SaveAsXaml(paginator);
						rsm.Commit();
					}
				}

				if (memory.Length > 0)
				{
					memory.Flush();
					memory.Position = 0;

					byte[] b = memory.ToArray();

					_context.Response.Clear();
					_context.Response.ContentType = "application/octet-stream";
					_context.Response.AddHeader("Content-Disposition", "attachment; filename=document.xps");

					_context.Response.OutputStream.Write(b, 0, b.Length);
					_context.Response.Flush();
					_context.Response.Close();
					
					return;
				}
			}

			// This one will make it faster (no need for sending 0 stream length)
			_context.Response.Flush();
			_context.Response.Close();
		}

		/// <summary>
		/// False, because the fields hold one request's context, ecospace, object and report name.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}

		#endregion
	}
}

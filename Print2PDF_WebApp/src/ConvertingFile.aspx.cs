/*
 * Serves an upload page that fills a drop-down from a SOAP service's profile list on every load.
 * On a button click it posts the uploaded bytes and the chosen profile to the same service, then
 * streams the returned PDF back as an attachment. Page_Load and Button1_Click each build their own
 * service proxy with the process's default credentials. The static named mutex guarding the debug
 * log is the only state shared between requests. Render may replace one domain name throughout the
 * finished HTML, depending on a registry value.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace Print2PDF_WebApp
{
	/// <summary>
	/// Page that converts an uploaded file to PDF.
	/// </summary>
	public class WebForm1 : System.Web.UI.Page
	{
		/// <summary>
		/// Logging is opt-in: Log writes nothing unless a file already exists at this path, so
		/// creating an empty file there turns tracing on.
		/// </summary>
		private const string LOG_NAME = "C:\\Print602.log";				// log for debug

		protected System.Web.UI.WebControls.DropDownList Profiles;
		protected System.Web.UI.WebControls.Button Button1;
		protected System.Web.UI.WebControls.Literal Literal1;
		protected System.Web.UI.HtmlControls.HtmlInputFile file1;

		/// <summary>
		/// A named mutex can be opened by other processes under the same name, so appends to the
		/// log are serialized across them and not just across threads.
		/// </summary>
		static Mutex	mutLog	= new Mutex(false, "DbgLog");					// for logging

		/// <summary>
		/// Stops Button1_Click from handling the upload twice on one page object; each request gets
		/// a new page, so it starts false every time.
		/// </summary>
		protected bool	Processed = false;

		//-------------------------------------------------------------------
		#region Logging...
		//-------------------------------------------------------------------
		// For debug
		//
		private static void Log(string format, params object[] args)
		{   
			// Wait until signalled 
			mutLog.WaitOne();

			try
			{
				// The mutex is released before this early return because the return skips the
				// release at the end of the method.
				if (!File.Exists(LOG_NAME))
				{
					mutLog.ReleaseMutex();
					return;
				}

				StreamWriter	sw	= File.AppendText(LOG_NAME);

				string			s;

				s	= string.Format(format, args);

				string			szMsg;
				DateTime		now		= DateTime.Now;

				NumberFormatInfo	formatInfo		= (NumberFormatInfo)Thread.CurrentThread.CurrentCulture.NumberFormat.Clone();
			
				formatInfo.NumberDecimalDigits	= 2;

				// Each line holds month/day/year, then hour:minute:second with milliseconds after
				// a comma, then process id, thread id and the formatted message, separated by ";
				// ".
				szMsg	= string.Format(formatInfo, "{0}/{1}/{2} {3}:{4}:{5},{6}; {7}; {8}; {9}", now.Month, now.Day, now.Year, now.Hour, now.Minute, now.Second, now.Millisecond, Process.GetCurrentProcess().Id, AppDomain.GetCurrentThreadId(), s);

				sw.WriteLine(szMsg);
				sw.Close();
			}
			catch
			{
				// Any failure while formatting or writing is swallowed, so a logging problem does
				// not break page handling.
				;
			}

			// Release the Mutex.
			mutLog.ReleaseMutex();
		}
		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
			Log("Print2PDF_WebApp.Page_Load - START");

			try
			{
				Literal1.Text	= "";

				localhost.Print2PDF_WebService	service = new localhost.Print2PDF_WebService();
				service.Credentials				= CredentialCache.DefaultCredentials;
				string	profiles, error;
				// The profiles arrive as one newline-separated string; a non-zero result puts the
				// error text into the drop-down instead of profiles.
				int result = service.GetProfileList(out profiles, out error);
				Profiles.Items.Clear();
				if (result != 0)
					Profiles.Items.Add(error);
				else {
					string[] profile_list = profiles.Split('\n');
					// Entries are read in pairs: index i is the item value and i+1 its display
					// text. For example, "a\nA\nb\nB" gives items A (value a) and B (value b), and
					// a trailing unpaired entry is dropped.
					for (int i = 0; i < profile_list.Length; i+=2)
						if (profile_list.Length > i + 1)
							Profiles.Items.Add(new ListItem(profile_list[i+1], profile_list[i]));
				}
			}
			catch(Exception ex)
			{
				Log("Print2PDF_WebApp.Page_Load exception: {0}", ex.Message);
				// Rethrown after logging so ASP.NET's normal error handling still sees the
				// failure.
				throw;
			}

			Log("Print2PDF_WebApp.Page_Load - END");
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}

		protected override void Render(HtmlTextWriter writer) {
			bool welbetix = false;
			// A missing key gives null, so the default links stay.
			try
			{
				// possibly show WelbeTix links instead of Dalvavia ones, based on installed version
				Microsoft.Win32.RegistryKey		key	= Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Dalvavia\\Print2PDF");
				if (key != null)
				{
					string					customID	= (string)key.GetValue("PP_CustomID");
					if (customID != null)
					{
						// Lowercasing makes the match case-insensitive; any other value keeps the
						// default output.
						if (customID.ToLower() == "bn")
							welbetix = true;
					}
					key.Close();
				}
			}
			catch
			{	// Print2PDF not installed
			}

			if(welbetix) {
				StringBuilder builder = new StringBuilder();
				StringWriter sw = new StringWriter(builder);
				HtmlTextWriter htw = new HtmlTextWriter(sw);
				// Rendering into an in-memory buffer instead of the real writer is what makes the
				// text replacement possible; the whole page is held in memory first.
				base.Render(htw);  
				builder.Replace("dalvavia.com", "welbetix.com");
				writer.Write(builder.ToString()); 
				return;
			}
			base.Render(writer);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Convert file
		/// </summary>
		public void Button1_Click(Object sender, System.EventArgs e)
		{
			Log("Print2PDF_WebApp.Button1_Click - START");

			if (Processed)
			{
				Log("Button1_Click already processed, returning...");
				Log("Print2PDF_WebApp.Button1_Click - END");
				return;
			}


			try
			{
				// Path.GetFileName strips any directory part included in the posted name.
				string fileName = Path.GetFileName(file1.PostedFile.FileName);
				// The stream is rewound, then read in a single call into a buffer sized to its
				// full length.
				file1.PostedFile.InputStream.Seek(0, SeekOrigin.Begin);
				byte[] inData	= new byte[file1.PostedFile.InputStream.Length];
				file1.PostedFile.InputStream.Read(inData, 0, Convert.ToInt32(file1.PostedFile.InputStream.Length));

				// convert file
				localhost.Print2PDF_WebService	service = new localhost.Print2PDF_WebService();
				service.Credentials				= CredentialCache.DefaultCredentials;
				byte[] outData = new byte[0];
				string stderr = "";
				// -1 lets the proxy wait for the conversion without a time limit.
				service.Timeout = -1;
				// Request["Profiles"] reads the posted drop-down value, which is the value half of
				// each pair built in Page_Load.
				int nRes = service.ConvertFile(inData, fileName, Request["Profiles"], out outData, out stderr);
				if (nRes == 0) {
					// return converted file
					string outputName = Path.ChangeExtension(fileName, ".pdf");
					string filenamePart;
					// IE gets a plain filename parameter. Other browsers get the filename* form
					// tagged with the current culture name, e.g. report.doc becomes
					// filename*=utf-8'en-US'report.pdf.
					if (Request.Browser.Browser == "IE")
						filenamePart = "filename=" + Server.UrlPathEncode(outputName);
					else
						filenamePart = "filename*=utf-8'" + System.Threading.Thread.CurrentThread.CurrentCulture.Name + "'" + Server.UrlPathEncode(outputName);
					Response.AppendHeader("Content-Disposition", "Attachment; " + filenamePart);
					Response.ContentType = "application/octet-stream";
					// Clear discards the page output buffered so far, so only the PDF bytes are
					// sent; the headers added above remain.
					Response.Clear();
					Response.BinaryWrite(outData);
					Response.Flush();
					// Response.End ends the request by aborting the thread, so the code after it
					// in this method does not run on success.
					Response.End();
				}
				else
					Literal1.Text = "<b>Conversion error: " + Server.HtmlEncode(stderr).Replace("\n", "<br>") + "<br>Error code: " + nRes + "</b>";

				Processed = true;
			}
			catch(Exception ex)
			{
				Log("Print2PDF_WebApp.Button1_Click exception: {0}", ex.Message);
				throw;
			}

			Log("Print2PDF_WebApp.Button1_Click - END");
		}
	}
}

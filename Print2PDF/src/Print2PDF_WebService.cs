/*
 * Exposes a SOAP web service that converts uploaded files to PDF by passing them to a separate
 * worker process over a local named pipe. ConvertFile writes the client's bytes to a uniquely
 * named temp file. It then calls Invoke, which sends a command whose fields are separated by
 * character 1, reads one reply and splits it into an error level, a report text and a result path.
 * On error level zero, ConvertFile reads back the file named by that path and then deletes both
 * temp files. GetProfileList uses the same Invoke exchange with an empty parameter string.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Text;

namespace Print2PDF
{
	/// <summary>
	/// Print2PDF web service
	/// </summary>
	[WebService(Namespace = "http://dalvavia.com/print2pdf/")]
	public class Print2PDF_WebService : System.Web.Services.WebService
	{
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string pipeName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplate);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetLastError();

        public const UInt32 INVALID_HANDLE_VALUE = (UInt32)0xffffffff;
        public const UInt32 GENERIC_READ = 0x80000000u;
        public const UInt32 GENERIC_WRITE = 0x40000000u;
        public const UInt32 OPEN_EXISTING = 3;
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000u;

        public const string PIPE_NAME = "\\\\.\\pipe\\Print2PDF_pipe";
        /// <summary>
        /// Caps the reply Invoke can read from the worker.
        /// </summary>
        public const UInt32 BUFFER_SIZE = 4096;


		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public Print2PDF_WebService()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion

        [WebMethod]
        public int ConvertFile(byte[] Input, string FileName, string Profile, out byte[] Output, out string Report)
        {
            Report = "";
            Output = null;


            Directory.CreateDirectory(Path.GetTempPath() + "Print2PDF");
            // Path.GetFileName drops any directory part of the client's name, so the file is
            // always written inside the Print2PDF temp folder; the unique prefix keeps requests
            // with the same file name, or a file left behind, from colliding.
            string InputPathname = Path.GetTempPath() + "Print2PDF\\" + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(FileName);

            // Only the extension changes, so ..\Print2PDF\abc_report.docx suggests
            // ..\Print2PDF\abc_report.pdf; the file actually read back is the path returned by the
            // worker.
            StringBuilder OutputPathname = new StringBuilder(Path.ChangeExtension(InputPathname, ".pdf"), 260);
            if (FileName == null||FileName=="")
            {
                Report = "FileName parameter not specified";
                return 1;
            }
            // Character 1 separates fields in the pipe message, so a profile containing it would
            // shift the fields the worker sees.
            if (Profile != null && Profile.IndexOf((char)1) >= 0)
            {
                Report = "Profile parameter is not valid";
                return 1;
            }
                     
            // CreateNew throws if the name already exists; that exception, like any other in this
            // block, is reported as error level 1 with the exception text.
            try
            {
        		// Write to the file using a File object.
               
                BinaryWriter bw = new BinaryWriter(File.Open(InputPathname, FileMode.CreateNew, FileAccess.ReadWrite));
                bw.Write(Input);
                bw.Close();

                string OutputFilename = "";

                // A null Profile concatenates as an empty last field.
                int ErrorLevel = Invoke("ConvertFilePath", InputPathname + (char)1 + OutputPathname + (char)1 + Profile, out Report, out OutputFilename);

                if (ErrorLevel == 0)
                {
                    BinaryReader br = new BinaryReader(File.Open(OutputFilename, FileMode.Open, FileAccess.Read));
                    br.BaseStream.Position = 0;
                    Output = br.ReadBytes(Convert.ToInt32(br.BaseStream.Length));
                    br.Close();
                }
                else
                {
                    Output = null;
                }

                // Delete failures are swallowed. After a failed conversion OutputFilename can be
                // empty, which makes File.Delete throw, and that is swallowed too.
                try { File.Delete(InputPathname); }
                catch { }
                try { File.Delete(OutputFilename); }
                catch { }

                return ErrorLevel;
            }
            catch (Exception e)
            {
                Output = null;
                Report = e.ToString();
                return 1;
            }
        }
     

        /// <summary>
        /// Returns the worker's error level, or a local code: 100 if the pipe cannot be opened, 104
        /// for an empty reply, and 1 for any exception, such as a non-numeric first field or a
        /// reply with no separator.
        /// </summary>
        private int Invoke(string Command, string Params,  out string Error, out string Response)
        {

            string Query="";
            string Result="";
          
            try
            {

                // OPEN_EXISTING connects only to a pipe the worker has already created, and share
                // mode 0 requests exclusive access. FILE_FLAG_OVERLAPPED matches the isAsync true
                // passed to FileStream.
                IntPtr hPipe = CreateFile(PIPE_NAME, GENERIC_READ | GENERIC_WRITE,
            0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);

                // An invalid handle compares as -1 once it is read as a signed int.
                if ((hPipe).ToInt32()==-1)
                {
                    Error = "Could not connect Print2PDF worker process, error 0x" + Marshal.GetLastWin32Error().ToString("x");
                    Response = "";
                    return 100;
                }

                Query = Command + (char)1 + Params;

                // The stream owns the handle, so closing it closes the pipe.
                FileStream fs = new FileStream(hPipe, System.IO.FileAccess.ReadWrite, true);
                // Text goes over the pipe as UTF-16, two bytes per character, in both directions.
                fs.Write(Encoding.Unicode.GetBytes(Query), 0, Encoding.Unicode.GetByteCount(Query));

                byte[] DataBuffer = new byte[BUFFER_SIZE];
                // The reply is taken from one Read of at most 4096 bytes, which is 2048
                // characters.
                int bytesRead = fs.Read(DataBuffer, 0, (int)BUFFER_SIZE);
                Result = Encoding.Unicode.GetString(DataBuffer, 0, bytesRead);
                fs.Close();

                if (Result.Length==0)
                {
                    Error = "Unknown error during conversion. Print2PDF worker process has been restarted.";
                    Response = "";
                    return 104;
                }

                string[] S = Result.Split((char)1);
                int ErrorLevel = Convert.ToInt32(S[0]);
                Error = S[1];
                Response = Result.Substring(S[0].Length + 1 + S[1].Length + 1);
                return ErrorLevel;
            }

            catch (Exception e)
            {
                Response = "";
                Error = e.ToString();
                return 1;
            }
 
        }


        /// <summary>
        /// Profiles receives the worker's response field unchanged, so its format is set by the
        /// worker.
        /// </summary>
        [WebMethod]
        public int GetProfileList(out string Profiles, out string Report)
        {
            return Invoke("GetProfileList", "", out Report, out Profiles);               
        }
     

	}
}

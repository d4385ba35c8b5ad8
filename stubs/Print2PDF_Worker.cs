// Stand-in for the Print2PDF worker process, which is another program. It listens on the Unix
// socket /tmp/Print2PDF_pipe, where stubs/kernel32.c puts the web service's named pipe, and
// answers one request a connection: UTF-16LE "Command" char1 "Params", replied with
// "ErrorLevel" char1 "Error" char1 "Response", at most 4096 bytes.
// GetProfileList answers the lines of the profiles file named by the one argument; ConvertFilePath
// converts with LibreOffice, a profile value being a soffice --convert-to target.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Mono.Unix;

class Print2PDF_Worker
{
	const string SOCKET_PATH = "/tmp/Print2PDF_pipe";
	const int BUFFER_SIZE = 4096;

	static void Main(string[] args)
	{
		File.Delete(SOCKET_PATH);
		Socket listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
		listener.Bind(new UnixEndPoint(SOCKET_PATH));
		listener.Listen(5);
		while (true)
		{
			Socket client = listener.Accept();
			byte[] request = new byte[65536];
			string[] query = Encoding.Unicode.GetString(request, 0, client.Receive(request)).Split((char)1);
			string reply;
			if (query[0] == "GetProfileList")
				reply = "0" + (char)1 + (char)1 + string.Join("\n", File.ReadAllLines(args[0]));
			else if (query[0] == "ConvertFilePath")
				reply = ConvertFilePath(query[1].Replace('\\', '/'), query[2].Replace('\\', '/'), query[3]);
			else
				reply = "1" + (char)1 + "Unknown command " + query[0] + (char)1;
			byte[] data = Encoding.Unicode.GetBytes(reply);
			client.Send(data, Math.Min(data.Length, BUFFER_SIZE), SocketFlags.None);
			client.Close();
		}
	}

	// soffice names its output after the input, in the output's folder, and exits 0 even when
	// it fails, so success is the output file being there.
	static string ConvertFilePath(string input, string output, string profile)
	{
		ProcessStartInfo info = new ProcessStartInfo("soffice", "--headless --convert-to " + Quote(profile) + " --outdir " + Quote(Path.GetDirectoryName(output)) + " " + Quote(input));
		info.UseShellExecute = false;
		info.RedirectStandardOutput = true;
		info.RedirectStandardError = true;
		Process soffice = Process.Start(info);
		string text = soffice.StandardOutput.ReadToEnd() + soffice.StandardError.ReadToEnd();
		soffice.WaitForExit();
		if (File.Exists(output))
			return "0" + (char)1 + (char)1 + output;
		return (soffice.ExitCode != 0 ? soffice.ExitCode : 1).ToString() + (char)1 + text.Trim() + (char)1;
	}

	// Mono splits ProcessStartInfo.Arguments as a shell would.
	static string Quote(string argument)
	{
		return "'" + argument.Replace("'", "'\\''") + "'";
	}
}

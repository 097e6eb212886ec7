// Stand-in for the parent form-design program (Designer) that starts GuideTool as a plug-in.
// It does the parent's part and no more: it starts GuideTool with -xdp, -hwnd, -id and -docid,
// prints each fdpi_* message it gets, answers as the parent does, passes lines that start with
// "<" on to GuideTool's standard input (the movie's calls), and posts "fdpi_Name [wParam]
// [lParam]" lines to the plug-in's window; a parameter that is not a number is made an atom.
//   Designer.exe <GuideTool.exe> <form.xdp> [more plug-in switches]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Designer
{
	public class Designer : Form
	{
		private static readonly string[] Names = {
			"fdpi_DocumentModified", "fdpi_DocumentSaved", "fdpi_DocumentClosed", "fdpi_DocumentMerged",
			"fdpi_DocumentNewData", "fdpi_DocumentSaving", "fdpi_DocumentActivated", "fdpi_DocumentCommandStatus",
			"fdpi_QueryUnsavedData", "fdpi_PrepareForPublish", "fdpi_GetDepFiles", "fdpi_PluginPickReposFile",
			"fdpi_SendReposFile", "fdpi_PluginSendInstallPath", "fdpi_PluginSendAppData", "fdpi_PluginFile",
			"fdpi_PluginStartup", "fdpi_PluginShutdown", "fdpi_PluginNewData", "fdpi_PluginDiscardData",
			"fdpi_PluginCancel", "fdpi_PluginRequestDocument", "fdpi_PluginFileList", "fdpi_PluginSave",
			"fdpi_PluginSaveAs", "fdpi_PluginSaveAsPreview" };

		[DllImport("user32.dll")]
		private static extern int RegisterWindowMessage([MarshalAs(UnmanagedType.LPStr)] string name);
		[DllImport("user32.dll")]
		private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern ushort GlobalAddAtom(string text);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern int GlobalGetAtomName(ushort atom, [Out] char[] buffer, int size);

		private readonly Dictionary<int, string> messages = new Dictionary<int, string>();
		private readonly string[] args;
		private IntPtr plugin = IntPtr.Zero;
		private Process guideTool;

		[STAThread]
		public static void Main(string[] args)
		{
			if (args.Length < 2) {
				Console.Error.WriteLine("usage: Designer.exe <GuideTool.exe> <form.xdp> [more plug-in switches]");
				return;
			}
			Application.Run(new Designer(args));
		}

		public Designer(string[] args)
		{
			this.args = args;
			Text = "Designer";
			ClientSize = new Size(320, 40);
			foreach (string name in Names) messages[RegisterWindowMessage(name)] = name;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			string form = Path.GetFullPath(args[1]);
			StringBuilder line = new StringBuilder();
			line.Append("-xdp \"" + form + "\" -hwnd " + Handle + " -id 1 -docid " + GlobalAddAtom(form));
			for (int i = 2; i < args.Length; i++) {
				string arg = args[i];
				if (args[i - 1] == "-ide") arg = GlobalAddAtom(Path.GetFullPath(arg)).ToString();
				line.Append(" \"" + arg + "\"");
			}
			// Under Mono the plug-in is a managed exe that the runtime itself starts.
			string exe = Path.GetFullPath(args[0]);
			string arguments = line.ToString();
			if (Type.GetType("Mono.Runtime") != null) {
				arguments = "\"" + exe + "\" " + arguments;
				exe = Process.GetCurrentProcess().MainModule.FileName;
			}
			ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			guideTool = Process.Start(info);
			guideTool.EnableRaisingEvents = true;
			guideTool.Exited += delegate { BeginInvoke(new MethodInvoker(Close)); };
			Thread reader = new Thread(ReadInput);
			reader.IsBackground = true;
			reader.Start();
		}

		private void ReadInput()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null) {
				line = line.Trim();
				if (line.StartsWith("<")) {
					guideTool.StandardInput.WriteLine(line);
					guideTool.StandardInput.Flush();
				}
				else if (line.Length > 0) {
					string[] words = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
					int msg;
					if (!messages.ContainsValue(words[0]) && !TryNumber(words[0], out msg)) {
						Console.WriteLine("[designer] unknown message: " + words[0]);
						continue;
					}
					Post(words[0], words.Length > 1 ? words[1] : "0", words.Length > 2 ? words[2] : "0");
				}
			}
		}

		private static bool TryNumber(string text, out int value)
		{
			if (text.StartsWith("0x")) return int.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out value);
			return int.TryParse(text, out value);
		}

		private static int Param(string text)
		{
			int value;
			return TryNumber(text, out value) ? value : GlobalAddAtom(Path.GetFullPath(text));
		}

		private void Post(string name, string wParam, string lParam)
		{
			int msg;
			if (!TryNumber(name, out msg)) msg = RegisterWindowMessage(name);
			if (plugin == IntPtr.Zero) {
				Console.WriteLine("[designer] no plug-in window yet: " + name);
				return;
			}
			PostMessage(plugin, msg, new IntPtr(Param(wParam)), new IntPtr(Param(lParam)));
			Console.WriteLine("[designer] posted " + name + " " + wParam + " " + lParam);
		}

		private static string AtomName(int atom)
		{
			char[] buffer = new char[1024];
			return new string(buffer, 0, GlobalGetAtomName((ushort)atom, buffer, buffer.Length));
		}

		protected override void WndProc(ref Message m)
		{
			string name;
			if (messages.TryGetValue(m.Msg, out name)) {
				int wParam = m.WParam.ToInt32();
				int lParam = m.LParam.ToInt32();
				string line = "[designer] " + name + " wParam=" + wParam + " lParam=" + lParam;
				if (name == "fdpi_PluginFile" || name == "fdpi_PluginFileList") {
					line += " file=" + AtomName(lParam & 0xffff) + " action=" + (lParam >> 16);
				}
				else if (name == "fdpi_PluginSaveAsPreview") {
					line += " file=" + AtomName(lParam);
				}
				Console.WriteLine(line);
				if (name == "fdpi_PluginStartup") plugin = m.LParam;
				else if (name == "fdpi_PluginNewData") Post("fdpi_DocumentMerged", "0", "0");
				else if (name == "fdpi_PluginRequestDocument") Post("fdpi_DocumentNewData", "0", "0");
				else if (name == "fdpi_PluginSave") Post("fdpi_DocumentCommandStatus", "0", "0");
				// The parent renders the form there; a blank page stands for it.
				else if (name == "fdpi_PluginSaveAsPreview") File.WriteAllText(AtomName(lParam), "%PDF-1.4\n%%EOF\n");
				else if (name == "fdpi_PluginShutdown") Close();
			}
			base.WndProc(ref m);
		}
	}
}

// Stand-in for the Flash Player ActiveX control (AxShockwaveFlashObjects.AxShockwaveFlash) and
// the movie it plays. There is no player here: what the program asks of the movie is printed on
// standard output behind "[flash] " and listed in the control's area, and the movie's side is
// typed on standard input, a line at a time:
//   <invoke name="NAME" returntype="xml">...</invoke>  the movie calls the program (FlashCall)
//   <callback name="NAME">XML</callback>               what CallFunction answers to NAME from then on
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AxShockwaveFlashObjects
{
	public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

	public class _IShockwaveFlashEvents_FlashCallEvent
	{
		public string request;

		public _IShockwaveFlashEvents_FlashCallEvent(string request)
		{
			this.request = request;
		}
	}

	public class AxShockwaveFlash : Control, ISupportInitialize
	{
		public const string PREFIX = "[flash] ";

		private readonly Dictionary<string, string> callbacks = new Dictionary<string, string>();
		private readonly ListBox lines = new ListBox();
		private Thread reader;

		public AxHost.State OcxState;
		public string FlashVars;
		public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

		public AxShockwaveFlash()
		{
			lines.Dock = DockStyle.Fill;
			lines.IntegralHeight = false;
			Controls.Add(lines);
			lines.HelpRequested += new HelpEventHandler(PassHelpUp);
		}

		// The player hands the F1 that it does not handle to the windows it sits in, as Windows
		// does with WM_HELP; Mono does not.
		private void PassHelpUp(object sender, HelpEventArgs e)
		{
			MethodInfo raise = typeof(Control).GetMethod("OnHelpRequested", BindingFlags.NonPublic | BindingFlags.Instance);
			for (Control c = Parent; c != null && !e.Handled; c = c.Parent) raise.Invoke(c, new object[] { e });
		}

		public void BeginInit() {}
		public void EndInit() {}

		public void LoadMovie(int layer, string url)
		{
			Show("LoadMovie " + url + " FlashVars=" + FlashVars);
			// The movie's calls are raised on this control's thread, which needs its handle.
			if (!IsHandleCreated) CreateHandle();
			if (reader != null) return;
			reader = new Thread(ReadInput);
			reader.IsBackground = true;
			reader.Start();
		}

		public string CallFunction(string request)
		{
			Show("CallFunction " + request);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(request);
			string name = doc.DocumentElement.GetAttribute("name");
			lock (callbacks) {
				string answer;
				return callbacks.TryGetValue(name, out answer) ? answer : null;
			}
		}

		public void SetReturnValue(string value)
		{
			Show("SetReturnValue " + value);
		}

		private void Show(string line)
		{
			Console.WriteLine(PREFIX + line);
			try {
				if (InvokeRequired) BeginInvoke(new MethodInvoker(delegate { lines.Items.Add(line); }));
				else lines.Items.Add(line);
			}
			catch (Exception) {
				// The window is gone; the line was printed.
			}
		}

		private void ReadInput()
		{
			string line;
			while ((line = Console.In.ReadLine()) != null) {
				line = line.Trim();
				try {
					if (line.StartsWith("<callback")) {
						XmlDocument doc = new XmlDocument();
						doc.LoadXml(line);
						lock (callbacks) callbacks[doc.DocumentElement.GetAttribute("name")] = doc.DocumentElement.InnerXml;
					}
					else if (line.StartsWith("<invoke")) {
						string request = line;
						BeginInvoke(new MethodInvoker(delegate {
							if (FlashCall != null) FlashCall(this, new _IShockwaveFlashEvents_FlashCallEvent(request));
						}));
					}
				}
				catch (ObjectDisposedException) {
					return;
				}
				catch (Exception e) {
					Console.WriteLine(PREFIX + "not understood: " + e.Message);
				}
			}
		}
	}
}

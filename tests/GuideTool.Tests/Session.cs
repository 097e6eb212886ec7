using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Adobe.Flash.Container;
using Adobe.Flash.Container.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuideTool.Tests
{
	/// <summary>The movie's side: the lines typed on the Flash stand-in's standard input.</summary>
	public sealed class Movie : TextReader
	{
		private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

		public override string ReadLine()
		{
			string line;
			return lines.TryTake(out line, Timeout.Infinite) ? line : null;
		}

		public void Type(string line) { lines.Add(line); }
		public void End() { lines.CompleteAdding(); }
	}

	/// <summary>Everything written to the console, from any thread.</summary>
	public sealed class Output : TextWriter
	{
		private readonly StringBuilder text = new StringBuilder();
		public override Encoding Encoding { get { return Encoding.UTF8; } }
		public override void Write(char value) { lock (text) text.Append(value); }
		public override void Write(string value) { lock (text) text.Append(value); }
		public string Text { get { lock (text) return text.ToString(); } }
	}

	/// <summary>A window in the parent program's place: it keeps the messages posted to it.</summary>
	public class ParentWindow : Form
	{
		public readonly List<Message> Received = new List<Message>();
		/// <summary>The parent's answer, given as soon as a message comes, even inside a modal loop.</summary>
		public Action<Message> Answer;

		protected override void WndProc(ref Message m)
		{
			if (m.Msg >= 0xC000) {
				Received.Add(m);
				if (Answer != null) Answer(m);
			}
			base.WndProc(ref m);
		}

		public bool Got(int msg) { return Received.Any(m => m.Msg == msg); }
	}

	/// <summary>
	/// One run of GuideTool on a form of its own, with MainDialog set up as GuideTool.Main sets it
	/// up, the movie fed through the Flash stand-in's standard input and the console captured.
	/// </summary>
	public sealed class Session : IDisposable
	{
		public const string GuidesPacket =
			"<guides xmlns=\"http://ns.adobe.com/form-guides/1.0/\">" +
			"<ga:GuidedActivity xmlns:ga=\"ga.model.*\" name=\"First\" style=\"blue.css\">" +
			"<ga:customSWCs><ga:CustomSWC href=\"custom.swc\"/></ga:customSWCs>" +
			"<ga:xliffStrings><ga:XliffString id=\"guid_1\" text=\"Hello\" restype=\"x-label\" datatype=\"plaintext\"/></ga:xliffStrings>" +
			"</ga:GuidedActivity><ga:GuidedActivity xmlns:ga=\"ga.model.*\" name=\"Second\"/></guides>";

		public const string FormXdp =
			"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\">" +
			"<template xmlns=\"http://www.xfa.org/schema/xfa-template/2.8/\"><subform name=\"form1\" locale=\"en_US\"/></template>" +
			GuidesPacket + "</xdp:xdp>";

		/// <summary>The guides as the movie hands them back to getXDP: one guide, renamed.</summary>
		public const string EditedGuides =
			"<guides xmlns=\"http://ns.adobe.com/form-guides/1.0/\"><ga:GuidedActivity xmlns:ga=\"ga.model.*\" name=\"Edited\"/></guides>";

		public readonly string Dir;
		public readonly string Form;
		public readonly Movie Movie = new Movie();
		public readonly Output Log = new Output();
		public readonly List<string> Boxes = new List<string>();
		public MainDialog App;
		public ParentWindow Parent;

		private readonly TextWriter oldOut = Console.Out;
		private readonly TextReader oldIn = Console.In;
		private int mark = 0;
		private bool disposed = false;

		static Session()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "guidetool-tests-config"));
		}

		public Session(params string[] args) : this(false, args) {}

		/// <param name="plugin">Started by a parent (a ParentWindow here), else standalone.</param>
		public Session(bool plugin, params string[] args) : this(plugin, true, args) {}

		/// <summary>The form, the parent and the console, for a run that GuideTool.Main starts itself.</summary>
		public static Session ForMain(bool plugin) { return new Session(plugin, false); }

		private Session(bool plugin, bool start, params string[] args)
		{
			Environment.SetEnvironmentVariable("GB_DEBUG", "true");
			Environment.SetEnvironmentVariable("GB_COMPRESS", null);
			Dir = Path.Combine(Path.GetTempPath(), "guidetool-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
			Form = Path.Combine(Dir, "form.xdp");
			File.WriteAllText(Form, FormXdp);
			File.WriteAllText(Path.Combine(Dir, "blue.css"), "Button { color: #336699; }\n");
			WriteZip(Path.Combine(Dir, "custom.swc"), "catalog.xml", "<swc><components><component className=\"my.Widget\"/></components></swc>",
				"thumbnails/my.Widget.png", "", "assets/icon.txt", "icon");
			Console.SetOut(Log);
			Console.SetIn(Movie);
			if (plugin) {
				Parent = new ParentWindow();
				Parent.CreateControl();
			}
			if (start) Start(plugin, args);
		}

		public static void WriteZip(string path, params string[] namesAndTexts)
		{
			using (ZipOutputStream zip = new ZipOutputStream(File.Create(path))) {
				for (int i = 0; i < namesAndTexts.Length; i += 2) {
					zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
					byte[] bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
					zip.Write(bytes, 0, bytes.Length);
				}
			}
		}

		/// <summary>What GuideTool.Main does between reading the command line and running the window.</summary>
		private void Start(bool plugin, string[] args)
		{
			Arguments commandLine = new Arguments(args);
			App = new MainDialog();
			App.Width = 1024;
			App.Height = 768;
			App.ArgList = commandLine;
			App.PathList.DesignerDir = null;
			if (commandLine["locale"] != null) App.Locale = commandLine["locale"];
			if (plugin) {
				App.PluginID = 1;
				App.ParentHwnd = Parent.Handle.ToInt32();
				App.DocumentID = Win32.GlobalAddAtom(Form);
			}
			// Any -ide names the form's own folder as the repository.
			if (commandLine["ide"] != null) App.RepositoryId = Win32.GlobalAddAtom(Dir);
			App.StandAlone = !plugin;
			App.XdpPath = Form;
			App.PathList.ExternalFilePath = commandLine["f"];
			App.PathList.SavePath = commandLine["out"];
			if (plugin && commandLine["src"] != null) App.SourcePath = commandLine["src"];
			if (commandLine["packetonly"] != null) App.SavePacketOnly = Convert.ToBoolean(commandLine["packetonly"]);
			if (commandLine["translation"] != null) App.WriteXliffPacket = Convert.ToBoolean(commandLine["translation"]);
			App.PathList.SwfPath = Path.Combine(App.PathList.ExeDir, "swf", "ActivityGuideUI_en_US.swf");
			App.flashPlayer.FlashVars = "localeChain=en_US";
			App.flashPlayer.LoadMovie(0, App.PathList.SwfPath);
		}

		public string ExeDir { get { return Path.GetDirectoryName(typeof(MainDialog).Assembly.Location); } }

		public static string Invoke(string name, params object[] args)
		{
			StringBuilder line = new StringBuilder("<invoke name=\"" + name + "\" returntype=\"xml\"><arguments><array>");
			for (int i = 0; i < args.Length; i++) {
				string value;
				if (args[i] is bool) value = ((bool)args[i]) ? "<true/>" : "<false/>";
				else if (args[i] is int) value = "<number>" + args[i] + "</number>";
				else value = "<string>" + System.Security.SecurityElement.Escape((string)args[i]) + "</string>";
				line.Append("<property id=\"" + i + "\">" + value + "</property>");
			}
			return line.Append("</array></arguments></invoke>").ToString();
		}

		/// <summary>The movie calls NAME(args).</summary>
		public void Call(string name, params object[] args) { Movie.Type(Invoke(name, args)); }

		/// <summary>
		/// From now on the movie answers NAME with xml. Returns once the stand-in holds the answer:
		/// it reads in order, so a movie call typed after it has then been answered.
		/// </summary>
		public void Callback(string name, string xml)
		{
			Movie.Type("<callback name=\"" + name + "\">" + xml + "</callback>");
			Call("getGUID");
			Expect("SetReturnValue");
		}

		public void GuidesFromMovie(string guides)
		{
			Callback("getXDP", "<string>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(guides)) + "</string>");
		}

		/// <summary>The first templateLoaded, as the movie sends it once it runs.</summary>
		public void Loaded()
		{
			Call("templateLoaded");
			Expect("Flash Function Call Received: templateLoaded");
			Pump(200);
		}

		public void Pump(int milliseconds)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>Pumps messages until the output since the last Expect holds text; returns that part.</summary>
		public string Expect(string text, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (true) {
				string all = Log.Text;
				int at = all.IndexOf(text, mark, StringComparison.Ordinal);
				if (at >= 0) {
					string part = all.Substring(mark, at + text.Length - mark);
					mark = at + text.Length;
					return part;
				}
				if (DateTime.Now > end) throw new Xunit.Sdk.XunitException("no \"" + text + "\" in:\n" + all.Substring(mark));
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public bool Until(Func<bool> condition, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition() && DateTime.Now < end) {
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return condition();
		}

		/// <summary>Answers the next message boxes, in order, and keeps their caption and text.</summary>
		public void Answer(params DialogResult[] results)
		{
			Queue<DialogResult> answers = new Queue<DialogResult>(results);
			HashSet<Form> answered = new HashSet<Form>();
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				foreach (Form box in Application.OpenForms.Cast<Form>().ToArray()) {
					if (box.GetType().Name != "MessageBoxForm" || answers.Count == 0 || answered.Contains(box)) continue;
					// A box may belong to another thread (a timer's): it is answered on its own.
					try {
						string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
						DialogResult answer = answers.Peek();
						box.BeginInvoke(new MethodInvoker(delegate { box.DialogResult = answer; }));
						answers.Dequeue();
						answered.Add(box);
						lock (Boxes) Boxes.Add(text);
					}
					catch (Exception) {
						// Not up yet: the next tick answers it.
					}
				}
				// A timer that has nothing left to answer, or outlives its session, stops.
				if (answers.Count == 0 || disposed) timer.Stop();
			};
			timer.Start();
		}

		/// <summary>Answers the next file dialogs, in order, with these names; null cancels one.</summary>
		public void Choose(params string[] fileNames)
		{
			Queue<string> names = new Queue<string>(fileNames ?? new string[] { null });
			Form answered = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible);
				if (dialog == answered) return;
				answered = dialog;
				if (dialog == null) return;
				string fileName = names.Dequeue();
				if (names.Count == 0) timer.Stop();
				if (fileName == null) {
					dialog.DialogResult = DialogResult.Cancel;
					return;
				}
				dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
				dialog.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
			};
			timer.Start();
		}

		public string Box(int index)
		{
			Assert.True(Until(() => { lock (Boxes) return Boxes.Count > index; }), "no message box");
			lock (Boxes) return Boxes[index];
		}

		/// <summary>Posts a message to the window, as the parent does, and waits for its debug line.</summary>
		public void Post(int msg, int wParam, int lParam, string received)
		{
			Win32.PostMessage(App.Handle, msg, new IntPtr(wParam), new IntPtr(lParam));
			Expect(received);
		}

		/// <summary>Hands a message to the window's procedure and returns its reply value.</summary>
		public int Reply(int msg)
		{
			object[] args = { Message.Create(App.Handle, msg, IntPtr.Zero, IntPtr.Zero) };
			typeof(MainDialog).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(App, args);
			return ((Message)args[0]).Result.ToInt32();
		}

		public void Dispose()
		{
			disposed = true;
			Movie.End();
			if (App != null) App.Dispose();
			if (Parent != null) Parent.Dispose();
			Console.SetOut(oldOut);
			Console.SetIn(oldIn);
			foreach (FileInfo file in new DirectoryInfo(Dir).GetFiles("*", SearchOption.AllDirectories)) file.Attributes = FileAttributes.Normal;
			Directory.Delete(Dir, true);
		}
	}
}

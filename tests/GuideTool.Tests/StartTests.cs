/*
 * Runs GuideTool's own entry point through reflection and checks what a start leaves behind: the
 * window title, the movie and FlashVars picked for a locale, the debug log, start error boxes and
 * the plug-in handshake with a parent window. RunMain blocks inside Main's message loop while a
 * WinForms timer finds the first visible MainDialog, hands it to the test and closes it. Each test
 * builds its Session with ForMain, so Main does the setup while the console and parent window are
 * captured. Argument parsing is checked on Arguments directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Adobe.Flash.Container;
using Adobe.Flash.Container.Utils;
using Xunit;

namespace GuideTool.Tests
{
	/// <summary>Jobs 1 to 3: GuideTool.Main itself, standalone and as a plug-in, and the debug log.</summary>
	public class StartTests
	{
		/// <summary>Runs GuideTool.Main; while its window is up, whileRunning gets it, then it is closed.</summary>
		private static void RunMain(Session s, string[] args, Action<MainDialog> whileRunning)
		{
			// done holds the callback to one run, even if a tick fires again before Stop takes
			// hold.
			bool done = false;
			Timer timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate {
				MainDialog app = Application.OpenForms.OfType<MainDialog>().FirstOrDefault(f => f.Visible);
				if (app == null || done) return;
				done = true;
				timer.Stop();
				whileRunning(app);
				// The next message box, such as one raised while closing, is answered No.
				s.Answer(DialogResult.No);
				app.Close();
			};
			// With no callback the timer never starts, so Main has to end by itself, as it does
			// after a start error's box is answered.
			if (whileRunning != null) timer.Start();
			// Main is non-public, so it is found by reflection; Invoke returns only once Main's
			// window loop ends.
			Type main = typeof(MainDialog).Assembly.GetType("Adobe.Flash.Container.GuideTool");
			main.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
			timer.Stop();
		}

		[Fact]
		public void StandaloneStartOpensTheFormWithItsLocalesMovie()
		{
			using (Session s = Session.ForMain(false)) {
				string french = Path.Combine(s.ExeDir, "swf", "ActivityGuideUI_fr_FR.swf");
				// An empty file stands in for the French movie; finally deletes it so later tests
				// find no fr_FR movie.
				File.WriteAllText(french, "");
				try {
					string title = null;
					RunMain(s, new[] { "-xdp", s.Form, "-locale", "fr_FR" }, app => title = app.Text);
					Assert.Equal("GuideTool - [form.xdp]", title);
					// Expect waits for zh_TW in the output and returns everything up to it, which
					// must hold the LoadMovie line for the French movie.
					Assert.Contains("LoadMovie " + french + " FlashVars=localeChain=fr_FR,en_US,da_DK", s.Expect("zh_TW"));
				}
				finally {
					File.Delete(french);
				}
				// The debug log starts afresh at each start.
				string log = File.ReadAllText(Path.Combine(FileUtils.DebugDir, "GuideBuilder-debug.txt"));
				Assert.StartsWith("Guide Builder Debug Log", log);
				Assert.Contains("-xdp " + s.Form + " -locale fr_FR", log);
				// Splitting on the header gives one piece more than there are headers; a count of
				// one shows the log was started anew rather than appended to.
				Assert.Equal(1, log.Split(new[] { "Guide Builder Debug Log" }, StringSplitOptions.None).Length - 1);
			}
		}

		[Fact]
		public void MissingLocaleFallsBackToTheEnglishMovie()
		{
			using (Session s = Session.ForMain(false)) {
				RunMain(s, new[] { "-xdp", s.Form, "-locale", "de_DE" }, app => {});
				Assert.Contains("ActivityGuideUI_en_US.swf FlashVars=localeChain=en_US,da_DK,de_DE", s.Expect("zh_TW"));
			}
		}

		[Theory]
		[InlineData(null, "form", "GuideTool runs only from within Designer.")]
		[InlineData("true", "missing", "Could not find the form:")]
		[InlineData("true", "plain", "The file is not a form (XDP):")]
		[InlineData("true", "noswf", "Could not load the Flash application:")]
		public void StartErrorsAreShownAndEndTheRun(string debug, string which, string message)
		{
			using (Session s = Session.ForMain(false)) {
				string plain = Path.Combine(s.Dir, "plain.xml");
				File.WriteAllText(plain, "<?xml version=\"1.0\"?><notxdp/>");
				string[] args = { "-xdp", s.Form };
				if (which == "missing") args = new[] { "-xdp", Path.Combine(s.Dir, "none.xdp") };
				if (which == "plain") args = new[] { "-xdp", plain };
				if (which == "noswf") args = new[] { "-xdp", s.Form, "-swf", Path.Combine(s.Dir, "none.swf") };
				// A null value removes the GB_DEBUG that Session set, which gives the
				// Designer-only error.
				Environment.SetEnvironmentVariable("GB_DEBUG", debug);
				// The answer is queued before Main runs, so its timer answers the error box inside
				// Main's loop.
				s.Answer(DialogResult.OK);
				RunMain(s, args, null);
				Assert.StartsWith("Error: " + message, s.Box(0));
				// Only this run's output, after the last log header, is searched.
				Assert.DoesNotContain("LoadMovie", s.Log.Text.Substring(s.Log.Text.LastIndexOf("Guide Builder Debug Log")));
			}
		}

		[Fact]
		public void PluginStartJoinsTheParent()
		{
			using (Session s = Session.ForMain(true)) {
				// Atoms pass the form and repository paths as numbers on the command line.
				int docId = Win32.GlobalAddAtom(s.Form);
				int repository = Win32.GlobalAddAtom(s.Dir);
				MainDialog plugin = null;
				IntPtr handle = IntPtr.Zero;
				string[] args = { "-xdp", s.Form, "-hwnd", s.Parent.Handle.ToString(), "-id", "7", "-docid", docId.ToString(),
					"-ide", repository.ToString(), "-packetonly", "true", "-translation", "true", "-clean" };
				RunMain(s, args, app => {
					plugin = app;
					handle = app.Handle;
					s.Call("templateLoaded");
					// The callback waits for the startup message, since the window is closed right
					// after it returns.
					Assert.True(s.Until(() => s.Parent.Got(Win32.WM_PLUGINSTARTUP)));
				});
				Assert.False(plugin.StandAlone);
				Assert.Equal(7, plugin.PluginID);
				Assert.Equal(s.Dir, Win32.GetFileFromAtom(plugin.RepositoryId));
				Assert.True(plugin.SavePacketOnly && plugin.WriteXliffPacket);
				Assert.Equal("true", plugin.ArgList["clean"]);
				Message startup = s.Parent.Received.First(m => m.Msg == Win32.WM_PLUGINSTARTUP);
				Assert.Equal(7, startup.WParam.ToInt32());
				// The startup message carries the plug-in id in wParam and the window handle, read
				// while the window was alive, in lParam.
				Assert.Equal(handle, startup.LParam);
				Assert.True(s.Until(() => s.Parent.Got(Win32.WM_PLUGINSHUTDOWN)));
			}
		}

		[Fact]
		public void ArgumentsAreReadInEveryForm()
		{
			// Mixes -, --, = and : forms; a flag with no value reads as "true", and an absent key
			// as null.
			Arguments args = new Arguments(new[] { "-xdp", "/tmp/a b.xdp", "--locale", "fr_FR", "-id=3", "-hwnd:42", "-hidden", "-clean", "-out", "/x.xdp" });
			Assert.Equal("/tmp/a b.xdp", args["xdp"]);
			Assert.Equal("fr_FR", args["locale"]);
			Assert.Equal("3", args["id"]);
			Assert.Equal("42", args["hwnd"]);
			Assert.Equal("true", args["hidden"]);
			Assert.Equal("true", args["clean"]);
			Assert.Equal("/x.xdp", args["out"]);
			Assert.Null(args["src"]);
		}
	}
}

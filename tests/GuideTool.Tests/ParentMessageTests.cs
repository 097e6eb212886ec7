/*
 * Runs the main dialog as a plug-in under a parent window that the test plays, and checks what
 * each side sends the other. Each test opens a Session, waits for the movie to load, then posts
 * parent messages to the dialog or calls its movie functions. It then checks the messages the
 * parent received, the text the dialog logged or passed to the movie, and files on disk.
 * Parent.Answer lets a test reply when a given message arrives. s.Answer presets the result of a
 * message box, and Box and Boxes read the texts of the boxes shown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Adobe.Flash.Container;
using Adobe.Flash.Container.Utils;
using Xunit;

namespace GuideTool.Tests
{
	/// <summary>
	/// The plug-in jobs: 4 (the preview PDF), 10 with -ide, 19 to 33. The parent is a window of
	/// the test's; its messages are posted to MainDialog's Handle.
	/// </summary>
	public class ParentMessageTests
	{
		/// <summary>
		/// Fails, naming the message, if Until gives up, and otherwise returns the newest copy of
		/// msg, so a test that caused msg twice reads the latest parameters.
		/// </summary>
		private static Message Wait(Session s, int msg)
		{
			Assert.True(s.Until(() => s.Parent.Got(msg)), "no message " + msg);
			return s.Parent.Received.Last(m => m.Msg == msg);
		}

		[Fact]
		public void InstallPathSetsTheHelpFileAndAsksForThePreviewPdf()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				// The install folder goes over as a global atom in wParam, and the dialog answers
				// by asking for the preview PDF, passing that path back as an atom in lParam.
				s.Post(Win32.WM_INSTALLDIR, Win32.GlobalAddAtom(s.Dir), 0, "Designer Install Path: " + s.Dir);
				Message asked = Wait(s, Win32.WM_PLUGINSAVEASPREVIEW);
				// Both sides are compared with forward slashes, so a mix of separators in either
				// path cannot fail the match.
				Assert.Equal(Path.Combine(s.App.PathList.PreviewDir, "tmpPreview.pdf").Replace('\\', '/'),
					Win32.GetFileFromAtom(asked.LParam.ToInt32()).Replace('\\', '/'));
				// The help provider is private, so it is read by reflection, and its namespace
				// must be the chm under Documentation\EN of the install folder.
				HelpProvider help = (HelpProvider)typeof(MainDialog).GetField("m_HelpProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.App);
				Assert.Equal(s.Dir + "\\Documentation\\EN\\Designer.chm", help.HelpNamespace);
			}
		}

		[Fact]
		public void ShowFileDialogInARepositoryAsksTheParent()
		{
			using (Session s = new Session(true, "-ide", "form folder")) {
				s.Loaded();
				int picked = Win32.GlobalAddAtom(Path.Combine(s.Dir, "sub", "x.css"));
				// The fake parent answers WM_PICKREPOSFILE by posting WM_SENDREPOSFILE with the
				// atom of the picked file and 1, or with 0 and 0 when picked is 0. The lambda
				// reads picked when the message arrives, so setting it to 0 later turns the second
				// call into one with no file.
				s.Parent.Answer = m => {
					if (m.Msg == Win32.WM_PICKREPOSFILE) Win32.PostMessage(s.App.Handle, Win32.WM_SENDREPOSFILE, new IntPtr(picked), new IntPtr(picked == 0 ? 0 : 1));
				};
				s.Call("showFileDialog", true);
				// The chosen file comes back relative to the form folder with forward slashes, so
				// Dir/sub/x.css is sent as sub/x.css.
				s.Expect("<invoke name=\"showFileDialogComplete\" returntype=\"xml\"><arguments><string>sub/x.css</string>");
				picked = 0;
				s.Call("showFileDialog", true);
				s.Expect("<invoke name=\"showFileDialogComplete\" returntype=\"xml\"><arguments><string></string>");
			}
		}

		[Fact]
		public void DependentFileChangeTellsTheParentAndExtractsThumbnails()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				string thumbnail = Path.Combine(s.ExeDir, "swf", "thumbnails", "my.Widget.png");
				// Deleting the thumbnail first means its existence afterwards proves that the
				// change extracted it again.
				File.Delete(thumbnail);
				s.Call("dependentFileChange", "custom.swc", 2);
				Message file = Wait(s, Win32.WM_PLUGINFILE);
				// LParam packs the atom of the file's full path into its low 16 bits and the
				// action into its high 16 bits, so action 2 gives (2 << 16) | atom, and shifting
				// right by 16 returns 2.
				Assert.Equal(Path.Combine(s.Dir, "custom.swc"), Win32.GetFileFromAtom(file.LParam.ToInt32() & 0xffff));
				Assert.Equal(2, file.LParam.ToInt32() >> 16);
				Assert.True(File.Exists(thumbnail));
				// none.swc is not in the form folder, so the call is logged but nothing is posted:
				// after pumping, exactly one WM_PLUGINFILE has arrived.
				s.Call("dependentFileChange", "none.swc", 1);
				s.Expect("Flash Function Call Received: dependentFileChange(none.swc,1)");
				s.Pump(300);
				Assert.Single(s.Parent.Received, m => m.Msg == Win32.WM_PLUGINFILE);
			}
		}

		[Fact]
		public void ResyncReloadsTheParentsDocument()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				// resync asks the parent for its document. The test plays the parent by rewriting
				// the form file and posting WM_DOCUMENTNEWDATA, and the dialog reloads the file
				// and tells the movie templateReady.
				s.Call("resync");
				Wait(s, Win32.WM_PLUGINREQUESTDOC);
				// Renaming the second guide to FromParent lets the last check show that XdpDoc now
				// holds the parent's copy.
				File.WriteAllText(s.Form, Session.FormXdp.Replace("Second", "FromParent"));
				s.Post(Win32.WM_DOCUMENTNEWDATA, 0, 0, "WM_DOCUMENTNEWDATA message received");
				s.Expect("CallFunction <invoke name=\"templateReady\" returntype=\"xml\"><arguments><true /></arguments></invoke>");
				s.Call("getStylePath", 1);
				s.Expect("SetReturnValue <string />");
				Assert.Equal("FromParent", GuideUtils.GetGuideList(s.App.XdpDoc).Cast<System.Xml.XmlElement>().Last().GetAttribute("name"));
			}
		}

		[Fact]
		public void ResyncWithNoAnswerShowsTheTimeout()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				// No document is ever sent, so the dialog shows a timeout box, and OK is preset so
				// that box closes.
				s.Answer(DialogResult.OK);
				s.Call("resync");
				Wait(s, Win32.WM_PLUGINREQUESTDOC);
				Assert.Equal("Error: Designer did not answer in time.", s.Box(0));
			}
		}

		[Fact]
		public void CloseDuringASaveInTheParentWaitsForItsStatus()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				s.Call("saveInParent");
				Wait(s, Win32.WM_PLUGINSAVE);
				s.Post(Win32.WM_DOCUMENTSAVING, 0, 0, "WM_DOCUMENTSAVING message received");
				// With the guides unchanged, the save is answered with WM_PLUGINDISCARDDATA and no
				// question is asked.
				Wait(s, Win32.WM_PLUGINDISCARDDATA);
				s.Call("close", false);
				s.Expect("CallFunction <invoke name=\"closeComplete\"");
				// close tells the movie closeComplete at once, but the shutdown waits until the
				// parent reports that its command finished.
				Assert.False(s.Parent.Got(Win32.WM_PLUGINSHUTDOWN));
				s.Post(Win32.WM_DOCUMENTCOMMANDSTATUS, 0, 0, "WM_DOCUMENTCOMMANDSTATUS message received");
				Wait(s, Win32.WM_PLUGINSHUTDOWN);
			}
		}

		[Theory]
		[InlineData(DialogResult.No, "discard")]
		[InlineData(DialogResult.Cancel, "cancel")]
		[InlineData(DialogResult.Yes, "save")]
		public void DocumentSavingAsksWhetherToApplyTheGuides(DialogResult answer, string outcome)
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				// Edited guides make WM_DOCUMENTSAVING ask a question: No maps to
				// WM_PLUGINDISCARDDATA, Cancel to WM_PLUGINCANCEL and Yes to WM_PLUGINNEWDATA.
				s.GuidesFromMovie(Session.EditedGuides);
				s.Answer(answer);
				s.Post(Win32.WM_DOCUMENTSAVING, 0, 0, "WM_DOCUMENTSAVING message received");
				Assert.StartsWith("GuideTool: The guides have changed.", s.Box(0));
				int msg = outcome == "discard" ? Win32.WM_PLUGINDISCARDDATA : outcome == "cancel" ? Win32.WM_PLUGINCANCEL : Win32.WM_PLUGINNEWDATA;
				Wait(s, msg);
				// Only the Yes answer writes the edited guides into the form file.
				Assert.Equal(outcome == "save", File.ReadAllText(s.Form).Contains("Edited"));
			}
		}

		[Fact]
		public void DocumentModifiedTellsTheMovie()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				s.Post(Win32.WM_DOCUMENTMODIFIED, 0, 0, "WM_DOCUMENTMODIFIED message received");
				s.Expect("CallFunction <invoke name=\"externalChange\"");
			}
		}

		[Fact]
		public void QueryUnsavedDataAnswersWhetherTheGuidesChanged()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				s.GuidesFromMovie(Session.GuidesPacket);
				// The reply is 1 when the CSS is dirty or the guides differ from the loaded ones:
				// the same packet with clean CSS gives 0.
				s.Callback("isCSSDirty", "<false/>");
				Assert.Equal(0, s.Reply(Win32.WM_QUERYUNSAVEDDATA));
				s.Callback("isCSSDirty", "<true/>");
				Assert.Equal(1, s.Reply(Win32.WM_QUERYUNSAVEDDATA));
				s.GuidesFromMovie(Session.EditedGuides);
				s.Callback("isCSSDirty", "<false/>");
				Assert.Equal(1, s.Reply(Win32.WM_QUERYUNSAVEDDATA));
			}
		}

		[Fact]
		public void PrepareForPublishUpdatesPathsAndSaves()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				s.GuidesFromMovie(Session.EditedGuides);
				// Publishing replies 1, sends updatePaths the source folder and an empty new
				// folder, and writes the edits without leaving a .bak.
				Assert.Equal(1, s.Reply(Win32.WM_PREPAREFORPUBLISH));
				s.Expect("<invoke name=\"updatePaths\" returntype=\"xml\"><arguments><string>" + s.Dir + "</string><string></string>");
				Assert.Contains("Edited", File.ReadAllText(s.Form));
				Assert.False(File.Exists(s.Form + ".bak"));
			}
		}

		[Fact]
		public void GetDepFilesListsEachExistingFileLastWithActionZero()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				// Three names are offered, but none.swc does not exist, so only custom.swc and
				// blue.css are posted.
				s.Callback("getDepdendentFiles", "<array><property id=\"0\"><string>custom.swc</string></property>" +
					"<property id=\"1\"><string>none.swc</string></property><property id=\"2\"><string>blue.css</string></property></array>");
				s.Post(Win32.WM_GETDEPFILES, 0, 0, "Dependent Files (2)");
				Assert.True(s.Until(() => s.Parent.Received.Count(m => m.Msg == Win32.WM_PLUGINFILELIST) == 2));
				Message[] list = s.Parent.Received.Where(m => m.Msg == Win32.WM_PLUGINFILELIST).ToArray();
				Assert.Equal(Path.Combine(s.Dir, "custom.swc"), Win32.GetFileFromAtom(list[0].LParam.ToInt32() & 0xffff));
				// The high 16 bits carry 1 for each file but the last and 0 for the last one.
				Assert.Equal(1, list[0].LParam.ToInt32() >> 16);
				Assert.Equal(Path.Combine(s.Dir, "blue.css"), Win32.GetFileFromAtom(list[1].LParam.ToInt32() & 0xffff));
				Assert.Equal(0, list[1].LParam.ToInt32() >> 16);
			}
		}

		[Fact]
		public void DocumentSavedUnderANewNameMovesTheSource()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				string other = Path.Combine(s.Dir, "elsewhere", "renamed.xdp");
				// wParam carries the new path as an atom. updatePaths receives the old folder and
				// then the new one, and the title and SourceDir follow the new name.
				s.Post(Win32.WM_DOCUMENTSAVED, Win32.GlobalAddAtom(other), 0, "WM_DOCUMENTSAVED message received");
				s.Expect("<invoke name=\"updatePaths\" returntype=\"xml\"><arguments><string>" + s.Dir + "</string><string>" + Path.GetDirectoryName(other) + "</string>");
				Assert.Equal("GuideTool - [renamed.xdp]", s.App.Text);
				Assert.Equal(Path.GetDirectoryName(other), s.App.PathList.SourceDir);
			}
		}

		[Fact]
		public void DocumentClosedClosesWithNoQuestion()
		{
			using (Session s = new Session(true)) {
				s.App.Show();
				s.Loaded();
				s.GuidesFromMovie(Session.EditedGuides);
				// A question, if one came, is answered No so the close still ends and the box is kept.
				s.Answer(DialogResult.No);
				s.Post(Win32.WM_DOCUMENTCLOSED, 0, 0, "WM_DOCUMENTCLOSED message received");
				Wait(s, Win32.WM_PLUGINSHUTDOWN);
				// No box at all, even with edited guides, shows that closing from the parent skips
				// the question.
				Assert.Empty(s.Boxes);
			}
		}

		[Fact]
		public void DocumentMergedEndsThePacketOnlySave()
		{
			// With these switches a save writes only the guides and XLIFF packets under an xfa
			// root, and ends only when the parent posts WM_DOCUMENTMERGED.
			using (Session s = new Session(true, "-packetonly", "true", "-translation", "true")) {
				s.App.Show();
				s.Loaded();
				s.GuidesFromMovie(Session.GuidesPacket);
				bool shown = false;
				// When the new data arrives, the fake parent records whether the Please Wait
				// progress is visible, then posts the merge that ends the save.
				s.Parent.Answer = m => {
					if (m.Msg != Win32.WM_PLUGINNEWDATA) return;
					shown = Application.OpenForms.OfType<ProgressDialog>().Any(p => p.Visible && p.Text == "Please Wait");
					Win32.PostMessage(s.App.Handle, Win32.WM_DOCUMENTMERGED, IntPtr.Zero, IntPtr.Zero);
				};
				s.Call("save");
				s.Expect("WM_DOCUMENTMERGED message received");
				Assert.True(shown);
				s.Expect("<invoke name=\"saveXDPComplete\" returntype=\"xml\"><arguments><string>true</string>");
				System.Xml.XmlDocument saved = new System.Xml.XmlDocument();
				saved.Load(s.Form);
				Assert.Equal("xfa", saved.DocumentElement.Name);
				Assert.Equal(new[] { "guides", "xliff" }, saved.DocumentElement.ChildNodes.Cast<System.Xml.XmlNode>().Select(n => n.LocalName));
				Assert.Equal("Hello", saved.DocumentElement.LastChild.InnerText.Trim());

				// A save that throws (an XLIFF text that is not markup) posts nothing, so no merge
				// comes: its progress ends all the same. The guard ends one that would hang.
				bool hung = false;
				Timer guard = new Timer();
				guard.Interval = 15000;
				// If the guard fires, it ends the progress itself so the test still finishes, and
				// hung then fails the test.
				guard.Tick += delegate { guard.Stop(); hung = true; s.App.SaveProgress.End(); };
				guard.Start();
				// The attribute decodes to Tom & Jerry, whose bare ampersand cannot be parsed as
				// markup.
				s.GuidesFromMovie(Session.GuidesPacket.Replace("text=\"Hello\"", "text=\"Tom &amp; Jerry\""));
				s.Call("save");
				s.Expect("<invoke name=\"saveXDPComplete\" returntype=\"xml\"><arguments><string>false</string>", 30);
				guard.Stop();
				Assert.False(hung);
			}
		}

		private static DragEventArgs Drag(IDataObject data)
		{
			// The drag allows Copy but starts with the effect None, so the effect is Copy only
			// when OnDragEnter accepts the drop.
			return new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
		}

		private static void Raise(Session s, string method, DragEventArgs e)
		{
			// Calls Control's protected handler on the dialog by reflection, as if a drag had
			// happened, with no real mouse drag.
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(s.App, new object[] { e });
		}

		[Fact]
		public void DropsAreTakenOnlyWhileTheDocumentIsActive()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				DataObject files = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(s.Dir, "sub", "a.css") });
				// lParam 0 deactivates the document and 1 activates it, and the drag is refused
				// while it is inactive.
				s.Post(Win32.WM_DOCUMENTACTIVATED, 0, 0, "WM_DOCUMENTACTIVATED message received - False");
				DragEventArgs enter = Drag(files);
				Raise(s, "OnDragEnter", enter);
				Assert.Equal(DragDropEffects.None, enter.Effect);
				s.Post(Win32.WM_DOCUMENTACTIVATED, 0, 1, "WM_DOCUMENTACTIVATED message received - True");
				enter = Drag(files);
				Raise(s, "OnDragEnter", enter);
				Assert.Equal(DragDropEffects.Copy, enter.Effect);
				Raise(s, "OnDragDrop", Drag(files));
				s.Expect("<invoke name=\"externalDrop\" returntype=\"xml\"><arguments><string>sub/a.css</string><string>file</string>");
				DataObject node = new DataObject();
				// A node path comes as a UTF-16 stream, and the movie gets it without its xfa
				// prefix and with an empty kind.
				node.SetData("CF_XFANODEPATH", new MemoryStream(Encoding.Unicode.GetBytes("xfa form1.page1.field1")));
				Raise(s, "OnDragDrop", Drag(node));
				s.Expect("<invoke name=\"externalDrop\" returntype=\"xml\"><arguments><string>form1.page1.field1</string><string></string>");
			}
		}

		[Fact]
		public void ClipboardChangesReachTheMovie()
		{
			using (Session s = new Session(true)) {
				s.Loaded();
				Clipboard.SetDataObject(new DataObject(DataFormats.FileDrop, new[] { Path.Combine(s.Dir, "blue.css") }));
				// WM_DRAWCLIPBOARD is posted by hand, and the dropped file reaches the movie
				// relative to the form folder.
				Win32.PostMessage(s.App.Handle, Win32.WM_DRAWCLIPBOARD, IntPtr.Zero, IntPtr.Zero);
				s.Expect("<invoke name=\"clipboardChanged\" returntype=\"xml\"><arguments><string>blue.css</string>");
			}
		}
	}
}

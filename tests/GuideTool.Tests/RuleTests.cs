/*
 * Tests the helpers the plug-in relies on, mostly by direct calls with small inputs and expected
 * outputs. These cover path and file lookup, zip and stream handling, locale and help lookups, XML
 * comparison, guide and XLIFF packets, and movie call markup. Tests that need a form folder, an
 * exe folder or App open a Session. Several tests set GB_DEBUG or GB_COMPRESS, and GuideManager is
 * used through its single Instance, so its PreviewXDP is set and cleared within the test.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using Adobe.Flash.Container;
using Adobe.Flash.Container.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace GuideTool.Tests
{
	/// <summary>The rules the jobs rest on, part by part.</summary>
	public class RuleTests
	{
		/// <summary>
		/// LoadXml throws on text that is not well-formed, so a bad literal fails the test where it
		/// is parsed.
		/// </summary>
		private static XmlDocument Xml(string text)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text);
			return doc;
		}

		/// <summary>
		/// The base is compared without case, and a file outside it climbs up: base /a/b and file
		/// /a/c/d.txt share /a, so one .. gives ../c/d.txt. An empty base gives just the name, and
		/// a relative file is returned unchanged.
		/// </summary>
		[Theory]
		[InlineData("/a/b", "/a/c/d.txt", "../c/d.txt")]
		[InlineData("/a/b/", "/a/b/x.txt", "x.txt")]
		[InlineData("/A/B", "/a/b/c/x.txt", "c/x.txt")]
		[InlineData("", "/a/b/x.txt", "x.txt")]
		[InlineData("/a/b", "rel/x.txt", "rel/x.txt")]
		[InlineData("/a/b", "/a/b", ".")]
		public void RelativeFileNames(string baseDir, string file, string relative)
		{
			Assert.Equal(relative, FileUtils.GetRelativeFileName(baseDir, file));
		}

		[Fact]
		public void ResolvedFilesAreLookedForInTempThenSourceThenExe()
		{
			using (Session s = new Session()) {
				FileUtils paths = s.App.PathList;
				// A rooted path that does not exist is returned as it is, a bare name is found in
				// the source folder and then in the exe folder, and a name found nowhere gives
				// null.
				Assert.Equal("/not/there.css", paths.GetResolvedFile("/not/there.css").FullName);
				Assert.Equal(Path.Combine(s.Dir, "blue.css"), paths.GetResolvedFile("blue.css").FullName);
				Assert.Equal(Path.Combine(s.ExeDir, "GAClientRuntime.swc"), paths.GetResolvedFile("GAClientRuntime.swc").FullName);
				Assert.Null(paths.GetResolvedFile("none.css"));
				Directory.CreateDirectory(paths.TempDir);
				File.WriteAllText(Path.Combine(paths.TempDir, "blue.css"), "temp");
				// With true, a file in TempDir matching the last part of the name wins, so
				// any/blue.css reads the temp copy, while false skips TempDir.
				Assert.Equal("temp", File.ReadAllText(paths.GetResolvedFile("any/blue.css", true).FullName));
				Assert.Equal(Path.Combine(s.Dir, "blue.css"), paths.GetResolvedFile("blue.css", false).FullName);
			}
		}

		[Fact]
		public void ReadFullyGrowsPastAWrongLength()
		{
			byte[] data = new byte[70000];
			// A fixed seed makes the bytes the same on every run. The length hint may be 0, too
			// small or exact, and the whole stream is still returned, while an empty stream with a
			// hint of 5 gives no bytes rather than 5 zeros.
			new Random(1).NextBytes(data);
			Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data), 0));
			Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data), 10));
			Assert.Equal(data, FileUtils.ReadFully(new MemoryStream(data), data.Length));
			Assert.Empty(FileUtils.ReadFully(new MemoryStream(), 5));
		}

		[Fact]
		public void UnzipAllKeepsExistingFilesAndSkipsMoviesXmlAndCss()
		{
			string dir = Path.Combine(Path.GetTempPath(), "unzip-" + Guid.NewGuid().ToString("N"));
			string zip = dir + ".zip";
			// Entries come as name and content pairs. UnzipAll keeps the existing a.txt and skips
			// the .swf, .xml and .css entries, so only a.txt and sub remain at the top level, and
			// ../escape.txt is not written beside the target folder.
			Session.WriteZip(zip, "a.txt", "new", "sub/b.txt", "b", "c.swf", "", "catalog.xml", "", "style.css", "", "../escape.txt", "x");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
			FileUtils.UnzipAll(zip, dir);
			Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
			Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(new DirectoryInfo(dir).GetFiles(), f => f.Name));
			Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "escape.txt")));

			string flat = dir + "-flat";
			Session.WriteZip(zip, "thumbnails/a.png", "a", "thumbnails/sub/b.png", "b", "thumbnailsX/c.png", "c", "other/d.png", "d");
			File.Delete(Path.Combine(dir, "a.txt"));
			// Only entries directly under thumbnails land as files in the target: sub/b.png is not
			// among them, and thumbnailsX does not match the prefix.
			FileUtils.UnzipPath(zip, "thumbnails", flat);
			Assert.Equal(new[] { "a.png" }, Array.ConvertAll(new DirectoryInfo(flat).GetFiles(), f => f.Name));
			Assert.Null(FileUtils.GetZippedFileContents(zip, "missing.txt"));
			Assert.Equal("d", FileUtils.GetZippedFileContents(zip, "other/d.png"));
			Directory.Delete(dir, true);
			Directory.Delete(flat, true);
			File.Delete(zip);
		}

		[Fact]
		public void PreviewFoldersAreNumberedOutsideDebugMode()
		{
			using (Session s = new Session()) {
				FileUtils paths = s.App.PathList;
				paths.deletePreviewDir(true);
				// With GB_DEBUG unset, each new preview folder gets a number: .0 first, then .1
				// after PreviewDir is reset to null. deletePreviewDir(false) removes the current
				// .1 and keeps .0.
				Environment.SetEnvironmentVariable("GB_DEBUG", null);
				try {
					string first = paths.PreviewDir;
					Assert.EndsWith("form.xdp.0", first);
					Assert.True(File.Exists(Path.Combine(first, "GuidePreview.html")));
					paths.PreviewDir = null;
					Assert.EndsWith("form.xdp.1", paths.PreviewDir);
					paths.deletePreviewDir(false);
					Assert.False(Directory.Exists(first.Replace(".0", ".1")));
					Assert.True(Directory.Exists(first));
				}
				finally {
					Environment.SetEnvironmentVariable("GB_DEBUG", "true");
					// After GB_DEBUG is restored, the null reset makes the next read rebuild the
					// folder name without a number.
					paths.PreviewDir = null;
				}
				Assert.EndsWith("form.xdp", paths.PreviewDir);
			}
		}

		/// <summary>
		/// An exact match is kept. Otherwise the language picks its main region (de_AT gives
		/// de_DE), a region alone can decide (xx_BR gives pt_BR), and anything else, including
		/// null, gives en_US.
		/// </summary>
		[Theory]
		[InlineData("fr_FR", "fr_FR")]
		[InlineData("de_AT", "de_DE")]
		[InlineData("en_GB", "en_US")]
		[InlineData("xx_BR", "pt_BR")]
		[InlineData("zh_HK", "zh_CN")]
		[InlineData("x", "en_US")]
		[InlineData(null, "en_US")]
		public void LocalesFallBackByRegionThenLanguage(string asked, string locale)
		{
			Assert.Equal(locale, LocaleMap.getLocale(asked));
		}

		/// <summary>
		/// Names match without their prefix or xmlns, and an empty attribute counts as missing.
		/// Text, attribute values, child counts and node kinds must all match, and each case is
		/// checked in both directions.
		/// </summary>
		[Theory]
		[InlineData("<a x='1'><b>t</b></a>", "<p:a xmlns:p='u' x='1'><b>t</b></p:a>", true)]
		[InlineData("<a x=''/>", "<a/>", true)]
		[InlineData("<a x='1'/>", "<a x='2'/>", false)]
		[InlineData("<a><b>t</b></a>", "<a><b>u</b></a>", false)]
		[InlineData("<a><b/><c/></a>", "<a><b/></a>", false)]
		[InlineData("<a><b/></a>", "<a><!--b--></a>", false)]
		[InlineData("<a><b y='1'/></a>", "<a><b y='2'/></a>", false)]
		[InlineData("<a/>", "<b/>", false)]
		public void XmlDiffComparesNamesAttributesTextAndChildren(string one, string other, bool same)
		{
			XmlElement a = Xml(one).DocumentElement;
			XmlElement b = Xml(other).DocumentElement;
			Assert.Equal(same, new XmlDiff().Compare(a, b));
			Assert.Equal(same, new XmlDiff().Compare(b, a));
		}

		[Fact]
		public void GuidePacketsZipAndUnzip()
		{
			XmlDocument doc = Xml(Session.FormXdp);
			XmlElement guides = GuideUtils.GetGuidesElement(doc);
			string plain = guides.InnerXml;
			GuideUtils.ZipGuidePacket(guides);
			// Zipping replaces the packet with base64 text of the gzipped UTF-8 markup, so no < is
			// left.
			Assert.DoesNotContain("<", guides.InnerXml);
			Assert.Equal(plain, Encoding.UTF8.GetString(ZipUtils.GUnzip(Convert.FromBase64String(guides.InnerXml))));
			GuideUtils.UnzipGuidePacket(guides);
			Assert.Equal(plain, guides.InnerXml);
			// Unzipping a packet that is already plain leaves it unchanged.
			GuideUtils.UnzipGuidePacket(guides);
			Assert.Equal(plain, guides.InnerXml);
		}

		[Fact]
		public void GuidesAreFoundWithOrWithoutTheirNamespace()
		{
			Assert.Null(GuideUtils.GetGuidesElement(null));
			Assert.Equal("guides", GuideUtils.GetGuidesElement(Xml("<guides/>")).Name);
			Assert.Equal("guides", GuideUtils.GetGuidesElement(Xml("<xdp><guides/></xdp>")).Name);
			Assert.Null(GuideUtils.GetGuidesElement(Xml("<xdp><other/></xdp>")));
			XmlDocument doc = Xml(Session.FormXdp);
			XmlNodeList list = GuideUtils.GetGuideList(doc);
			Assert.Equal(2, list.Count);
			Assert.Equal(1, GuideUtils.GetGuideIndex(list, "Second"));
			// A null guide name selects the first guide (index 0), while an unknown name or a null
			// list gives -1.
			Assert.Equal(0, GuideUtils.GetGuideIndex(list, null));
			Assert.Equal(-1, GuideUtils.GetGuideIndex(list, "None"));
			Assert.Equal(-1, GuideUtils.GetGuideIndex(null, "First"));
			Assert.Equal("custom.swc", ((XmlElement)GuideUtils.GetCustomSWCList((XmlElement)list[0])[0]).GetAttribute("href"));
			Assert.Equal(0, GuideUtils.GetCustomSWCList((XmlElement)list[1]).Count);
			ArrayList strings = GuideUtils.GetXliffStringList(doc);
			Assert.Single(strings);
			Assert.Equal("guid_1", ((XmlElement)strings[0]).GetAttribute("id"));
			Assert.Null(GuideUtils.GetGuideList(Xml("<xdp/>")));
		}

		private static ArrayList Strings(params string[] idsAndTexts)
		{
			XmlDocument doc = new XmlDocument();
			ArrayList list = new ArrayList();
			for (int i = 0; i < idsAndTexts.Length; i += 2) {
				XmlElement e = doc.CreateElement("XliffString");
				e.SetAttribute("id", idsAndTexts[i]);
				e.SetAttribute("text", idsAndTexts[i + 1]);
				e.SetAttribute("restype", "x-label");
				if (i == 0) e.SetAttribute("datatype", "html");
				list.Add(e);
			}
			return list;
		}

		[Fact]
		public void XliffUpdateRebuildsGroupsAndPrunesUnusedGuids()
		{
			XmlDocument doc = Xml("<xdp/>");
			XliffWriter writer = new XliffWriter(doc);
			writer.Update(Strings("guid_1", "<p>One</p>", "guid_2", "Two", "keep", "Kept"));
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("x", "urn:oasis:names:tc:xliff:document:1.1");
			// Each of the three strings gets its own group. The html string's source wraps its
			// text in an element whose xmlns names the flex html namespace.
			Assert.Equal(3, doc.SelectNodes("//x:group", ns).Count);
			XmlElement first = (XmlElement)doc.SelectSingleNode("//x:trans-unit[@id='guid_1']", ns);
			Assert.Equal("html", first.GetAttribute("datatype"));
			Assert.Equal("http://ns.adobe.com/x-flexhtml", ((XmlElement)first.FirstChild.FirstChild).GetAttribute("xmlns"));

			// The second update drops guid_1, which is no longer listed, replaces guid_2's text
			// and adds no unit for the blank guid_3. keep survives, and the document still holds a
			// single xliff element.
			new XliffWriter(doc).Update(Strings("guid_2", "Two again", "guid_3", "  "));
			Assert.Equal(new[] { "guid_2", "keep" }, Ids(doc, ns));
			Assert.Equal("Two again", doc.SelectSingleNode("//x:trans-unit[@id='guid_2']/x:source", ns).InnerText);
			Assert.Equal(1, doc.SelectNodes("//x:xliff", ns).Count);
		}

		private static string[] Ids(XmlDocument doc, XmlNamespaceManager ns)
		{
			XmlNodeList units = doc.SelectNodes("//x:trans-unit", ns);
			string[] ids = new string[units.Count];
			for (int i = 0; i < ids.Length; i++) ids[i] = ((XmlElement)units[i]).GetAttribute("id");
			// Sorting with an ordinal comparer makes the check independent of document order.
			Array.Sort(ids, StringComparer.Ordinal);
			return ids;
		}

		[Fact]
		public void FlashRequestsResponsesAndArguments()
		{
			// A true type writes <true /> and uses no value, so two types need only one value, and
			// < is escaped in strings.
			Assert.Equal("<invoke name=\"f\" returntype=\"xml\"><arguments><string>a&lt;b</string><true /></arguments></invoke>",
				FlashUtils.createXMLRequest("f", new[] { "string", "true" }, new[] { "a<b" }).OuterXml);
			Assert.Equal("<invoke name=\"g\" returntype=\"xml\"><arguments /></invoke>", FlashUtils.createXMLRequest("g", null, null).OuterXml);
			Assert.Equal("<string />", FlashUtils.createXMLResponse("string", null).OuterXml);
			Assert.Equal("<string>v</string>", FlashUtils.createXMLResponse("string", "v").OuterXml);
			// An undefined property is appended as a fifth argument. Arguments come back as
			// strings, booleans or null, so the number 7 is returned as "7".
			string call = Session.Invoke("h", "s", true, false, 7).Replace("</array>", "<property id=\"4\"><undefined/></property></array>");
			Assert.Equal("h", FlashUtils.getMethodName(call));
			Assert.Equal(new object[] { "s", true, false, "7", null }, FlashUtils.getArguments(call).ToArray());
		}

		[Fact]
		public void SecurityFileGetsEachPathOnce()
		{
			using (Session s = new Session()) {
				string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Macromedia", "Flash Player", "#Security", "FlashPlayerTrust");
				Directory.CreateDirectory(trust);
				// The old guidedesigner.cfg is removed, and guidebuilder.cfg keeps its paths in
				// the order added, so /second is added once and /first is not repeated.
				File.WriteAllText(Path.Combine(trust, "guidedesigner.cfg"), "old");
				File.WriteAllText(Path.Combine(trust, "guidebuilder.cfg"), "/first");
				FlashUtils.updateSecurityFile("/second");
				FlashUtils.updateSecurityFile("/second");
				FlashUtils.updateSecurityFile("/first");
				Assert.Equal("/first" + Environment.NewLine + "/second", File.ReadAllText(Path.Combine(trust, "guidebuilder.cfg")));
				Assert.False(File.Exists(Path.Combine(trust, "guidedesigner.cfg")));
			}
		}

		[Fact]
		public void DeflateAndGZipEachReadBackOnlyTheirOwn()
		{
			byte[] data = Encoding.UTF8.GetBytes(new string('x', 5000) + "end");
			Assert.Equal(data, ZipUtils.Inflate(ZipUtils.Deflate(data)));
			Assert.Equal(data, ZipUtils.GUnzip(ZipUtils.GZip(data)));
			// Even empty input deflates to a few bytes, and GUnzip throws on deflate output that
			// has no gzip header.
			Assert.NotEmpty(ZipUtils.Deflate(new byte[0]));
			Assert.ThrowsAny<Exception>(() => ZipUtils.GUnzip(ZipUtils.Deflate(data)));
		}

		[Fact]
		public void HelpTopicsAreMappedById()
		{
			Assert.Equal("Guide_Builder.92.1.html", HelpMap.getHelpFile(1));
			Assert.Equal("Guide_Builder.92.16.html", HelpMap.getHelpFile(HelpMap.IDD_GB_GUIDE_LAYOUT));
			Assert.Equal("Guide_Builder.92.43.html", HelpMap.getHelpFile(0x20000 + 2710));
			// An id with no topic gives null.
			Assert.Null(HelpMap.getHelpFile(2616));
		}

		/// <summary>
		/// + becomes a space, %XX bytes are read as UTF-8 (%C3%A9 gives é), %uXXXX gives one
		/// character, and malformed escapes are kept verbatim.
		/// </summary>
		[Theory]
		[InlineData("a+b", "a b")]
		[InlineData("caf%C3%A9%20%41", "café A")]
		[InlineData("%u00e9t%u00E9", "été")]
		[InlineData("100%", "100%")]
		[InlineData("%zz%u12", "%zz%u12")]
		[InlineData("é%41", "éA")]
		public void UrlDecodeReadsPlusEscapesAndUnicode(string encoded, string text)
		{
			Assert.Equal(text, URLUtils.UrlDecode(encoded));
		}

		[Theory]
		[InlineData(null, false)]
		[InlineData("true", true)]
		[InlineData("false", false)]
		[InlineData("yes", true)]
		public void SavedPacketsAreZippedUnlessDebuggingOrSaidOtherwise(string compress, bool zipped)
		{
			using (Session s = new Session()) {
				// Unset or false writes plain markup, while true or yes zips the saved packet. The
				// XdpDoc in memory always keeps plain markup, and a preview save (last argument
				// true) is never zipped and leaves no .bak.
				Environment.SetEnvironmentVariable("GB_COMPRESS", compress);
				GuideManager.Instance.saveXDP(s.App.XdpDoc, s.Form, true, false);
				XmlElement guides = GuideUtils.GetGuidesElement(Xml(File.ReadAllText(s.Form)));
				Assert.Equal(zipped, !guides.InnerXml.StartsWith("<"));
				Assert.StartsWith("<ga:GuidedActivity", GuideUtils.GetGuidesElement(s.App.XdpDoc).InnerXml);

				string preview = Path.Combine(s.Dir, "preview.xdp");
				GuideManager.Instance.saveXDP(s.App.XdpDoc, preview, true, true);
				Assert.StartsWith("<ga:GuidedActivity", GuideUtils.GetGuidesElement(Xml(File.ReadAllText(preview))).InnerXml);
				Assert.False(File.Exists(preview + ".bak"));
			}
		}

		[Fact]
		public void ABackupIsMadeOnlyStandaloneOverTheSource()
		{
			using (Session s = new Session()) {
				// The stale read-only backup is replaced by a copy of the form as it was before
				// the save. Saving to another path, or with StandAlone false, makes no backup.
				File.WriteAllText(s.Form + ".bak", "stale");
				File.SetAttributes(s.Form + ".bak", FileAttributes.ReadOnly);
				GuideManager.Instance.saveXDP(s.App.XdpDoc, s.Form, true, false);
				Assert.Equal(Session.FormXdp, File.ReadAllText(s.Form + ".bak"));
				string copy = Path.Combine(s.Dir, "copy.xdp");
				GuideManager.Instance.saveXDP(s.App.XdpDoc, copy, true, false);
				Assert.False(File.Exists(copy + ".bak"));
				s.App.StandAlone = false;
				File.Delete(s.Form + ".bak");
				GuideManager.Instance.saveXDP(s.App.XdpDoc, s.Form, true, false);
				Assert.False(File.Exists(s.Form + ".bak"));
			}
		}

		[Fact]
		public void SwcTimestampsMatchOnlyWhenNothingChanged()
		{
			using (Session s = new Session()) {
				GuideManager gm = GuideManager.Instance;
				gm.PreviewXDP = s.App.XdpDoc;
				// A check returns false when the custom.swc times differ from the stored ones, and
				// then stores them, so the next call with 0 returns true. With no PreviewXDP, the
				// check returns true.
				gm.validateSwcTimestamps(1);
				Assert.False(gm.validateSwcTimestamps(0));
				Assert.True(gm.validateSwcTimestamps(0));
				File.SetLastWriteTime(Path.Combine(s.Dir, "custom.swc"), DateTime.Now.AddMinutes(1));
				Assert.False(gm.validateSwcTimestamps(0));
				Assert.True(gm.validateSwcTimestamps(0));
				Assert.False(gm.validateSwcTimestamps(1));
				gm.PreviewXDP = null;
				Assert.True(gm.validateSwcTimestamps(0));
			}
		}

		[Fact]
		public void ThemesAreFoundAmongTheDefaultsBesideTheFormOrByTheDefaultName()
		{
			using (Session s = new Session()) {
				GuideManager gm = GuideManager.Instance;
				string styles = Path.Combine(s.ExeDir, "swf", "styles");
				// A default theme name is found under swf/styles in the exe folder whatever folder
				// it is given in, and other names are found beside the form. A missing relative
				// name falls back to the default name, while a missing full path gives null.
				Assert.Equal(Path.Combine(styles, "ga.wrappers.Default.swc"), gm.validateThemePath("any/ga.wrappers.Default.swc", null).Replace('\\', '/'));
				Assert.Equal(Path.Combine(s.Dir, "blue.css"), gm.validateThemePath("blue.css", null));
				Assert.Equal(Path.Combine(styles, "ga.wrappers.Default.swc"), gm.validateThemePath("none.css", "ga.wrappers.Default.swc").Replace('\\', '/'));
				Assert.Null(gm.validateThemePath("none.css", null));
				Assert.Null(gm.validateThemePath(Path.Combine(s.Dir, "none.css"), "ga.wrappers.Default.swc"));
				// The match ignores case, and a name that is not a default theme, or an empty one,
				// gives null.
				Assert.Equal("ga.wrappers.Default.swc", gm.getDefaultThemeFile("/x/GA.Wrappers.default.SWC").Name);
				Assert.Null(gm.getDefaultThemeFile("blue.css"));
				Assert.Null(gm.getDefaultThemeFile(""));
			}
		}

		[Fact]
		public void AProgramThatCannotStartIsOneErrorLine()
		{
			ProcessCaller process = new ProcessCaller(null);
			process.FileName = "/nowhere/java.exe";
			process.Arguments = "-version";
			System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
			process.StdErrReceived += delegate(object sender, DataReceivedEventArgs e) { errors.Add(e.Text); };
			// A program that cannot start still ends WaitUntilDone, and it reports one stderr line
			// starting with the file name and a colon.
			process.Start();
			process.WaitUntilDone();
			Assert.Single(errors);
			Assert.StartsWith("/nowhere/java.exe: ", errors[0]);
		}
	}
}

/*
 * Saves guide XDP documents, builds and launches guide previews, and saves theme styles, all
 * through one shared instance whose MainApp and PreviewXDP fields callers set before use. A
 * preview runs generatePreview on a worker thread: saveXDP writes PreviewXDP to tmpPreview.xdp,
 * then createPreview builds a theme through saveCSS and runs two Java processes, a guide compiler
 * and a PDF injector. Both Java runners route process stdout and stderr into the m_ProcessOutput
 * and m_ProcessErr buffers, which keep growing until clearOutputBuffers is called. createPreview
 * and saveCSS read those buffers for their logs and error results, and launchPreview later turns
 * the compiled output into an HTML page and opens it. validateSwcTimestamps remembers SWC write
 * times across calls for a single guide.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using Adobe.Flash.Container.Utils;

using System.Web;
using ICSharpCode.SharpZipLib.Zip;


namespace Adobe.Flash.Container
{
	/// <summary>
	/// Only one instance exists, reached through Instance; most methods dereference MainApp
	/// directly, so it must be assigned before any save or preview call.
	/// </summary>
	public sealed class GuideManager {
 
		/// <summary>
		/// Overwritten by each createPreview run, then appended to by launchPreview; both write it
		/// in PathList.PreviewDir.
		/// </summary>
		private const string PREVIEW_LOG = "previewLog.txt";
		/// <summary>
		/// Rewritten with the whole error buffer by createPreview and by the SWC branch of saveCSS.
		/// </summary>
		private const string ERROR_LOG = "errorLog.txt";
		/// <summary>
		/// A file name containing this text is refused in the saveCSS dialog, and the text is
		/// stripped from the name the dialog suggests.
		/// </summary>
		private const string DEFAULT_STYLE_PREFIX = "ga.wrappers.";
		/// <summary>
		/// The explicit static constructor below keeps the type from being marked beforefieldinit,
		/// so this field is created when the type is first used.
		/// </summary>
		private static readonly GuideManager instance = new GuideManager();
        /// <summary>
        /// The document that generatePreview saves as tmpPreview.xdp and that createPreview,
        /// launchPreview and validateSwcTimestamps read guides from.
        /// </summary>
        public XmlDocument PreviewXDP;
		public FileUtils PathList;
		public MainDialog MainApp;
        /// <summary>
        /// Maps "guideIndex:href" keys to the last write time seen for that SWC; created lazily by
        /// validateSwcTimestamps.
        /// </summary>
        private IDictionary m_Timestamps;
        /// <summary>
        /// Filled line by line by writeErrInfo from every Java process; saveCSS treats any content
        /// here as a failed theme compile, including text left over from earlier runs.
        /// </summary>
        private StringBuilder m_ProcessErr;
        /// <summary>
        /// Filled by writeOutputInfo; createPreview copies it into the preview log, so the log also
        /// shows output from the theme compile that saveCSS ran in the same preview.
        /// </summary>
        private StringBuilder m_ProcessOutput;

 
		// Static initializer
		static GuideManager() { }
		// Private constructor
        private GuideManager() {
            PathList = new FileUtils();
			// Creates the buffers here so the process handlers can append before anyone calls
			// clearOutputBuffers.
			clearOutputBuffers();
		}

		/// <summary>
		/// Gets the singleton instance.
		/// </summary>
		public static GuideManager Instance {
			get {return instance;}
		}

		/// <summary>
		/// Replaces both buffers with new empty ones; call it before a run whose logs and error
		/// check should not include earlier process output.
		/// </summary>
		public void clearOutputBuffers() {
			m_ProcessErr = new StringBuilder();
			m_ProcessOutput = new StringBuilder();
		}

        /// <summary>
        /// Runs in three steps: refresh the document from the editor, optionally deflate the guides
        /// packet in place, then write the file and undo the deflation. Returns false only when the
        /// write itself throws. Backup failures are logged and ignored.
        /// </summary>
        public bool saveXDP(XmlDocument xdpDoc, string path, bool backup, bool isPreview) {
            bool retVal = true;
			// Step 1 - update the document
            if(MainApp.SaveProgress != null) MainApp.SaveProgress.SetStatus(MainApp.GetResourceString("UpdatingDocument"));
            // Preview saves skip the editor refresh, so PreviewXDP is written exactly as it
            // stands.
            if(!isPreview) MainApp.updateXDP(xdpDoc);
            if(MainApp.SaveProgress != null) MainApp.SaveProgress.Increment(1);

			// Step 2 - pack the guide data
            XmlElement guidesElement = GuideUtils.GetGuidesElement(xdpDoc);
            // Stays null unless WriteXliffPacket is set; it is read again only in the packet-only
            // write below.
            XliffWriter xliffWriter = null;
            if(MainApp.WriteXliffPacket) {
                ArrayList xliffStringList = GuideUtils.GetXliffStringList(xdpDoc);
                xliffWriter = new XliffWriter(xdpDoc);
                xliffWriter.Update(xliffStringList);
            }
        
            // Compression defaults to on outside debug mode. GB_COMPRESS overrides this: only the
            // exact text "false" turns it off, so "FALSE" or "0" still compress.
            bool compress = !(MainApp.DebugMode);
            string envCompression = Environment.GetEnvironmentVariable("GB_COMPRESS");
            if(envCompression != null) {
                compress = !(envCompression.Equals("false"));
            }

            // Previews are always written uncompressed, whatever the environment says.
            if(isPreview) compress = false;

            // The same three-part condition is tested again after the write to decide whether to
            // unzip, so the packet is restored in memory after saving.
            if(compress && guidesElement != null && guidesElement.HasChildNodes) {
                GuideUtils.ZipGuidePacket(guidesElement);
            }

            // Step 3 - save the file
            if(MainApp.SaveProgress != null) MainApp.SaveProgress.SetStatus(MainApp.GetResourceString("SavingDocument"));
            // A backup is made only for a standalone save back to the document's own source path.
            if(!MainApp.StandAlone) backup = false;
            // The target is compared after Path.GetFullPath, so a relative path to the source file
            // still matches; string.Equals is case-sensitive, so a path that differs only in
            // letter case turns the backup off.
            if(!MainApp.SourcePath.Equals(Path.GetFullPath(path))) backup = false;

            if(path != null && xdpDoc != null) {
                string bakPath;
                if(backup) {
                    try {
                        bakPath = path + ".bak";
                        // A read-only .bak would make File.Delete throw, so its attributes are
                        // reset first.
                        if(File.Exists(bakPath)) {
                            File.SetAttributes(bakPath,FileAttributes.Normal);
                            File.Delete(bakPath);
                        }
                        File.Copy(path,bakPath,true);
                        // The copy inherits the source's attributes; resetting them lets the next
                        // save delete this backup.
                        File.SetAttributes(bakPath,FileAttributes.Normal);
                    } catch(Exception e) {
                        GuideTool.writeDebug("Could not create backup of XDP: " + path);
                        GuideTool.writeDebug(e.Message);
                        GuideTool.writeDebug(e.ToString());
                    }
                }

                XmlTextWriter xdpWriter = null;
                try {
                    // Opening the writer on path replaces any existing content of the file.
                    xdpWriter = new XmlTextWriter(path,System.Text.Encoding.UTF8);
                    xdpWriter.Indentation = 4;
                    xdpWriter.Formatting = Formatting.Indented;
                    // Packet-only mode writes an <xfa> wrapper holding just the guides element
                    // and, when built, the XLIFF root, instead of the whole document. It applies
                    // only outside standalone mode and when a guides element exists.
                    if(MainApp.SavePacketOnly && guidesElement != null && !MainApp.StandAlone) {
                        xdpWriter.WriteStartElement("xfa");
                        guidesElement.WriteTo(xdpWriter);
                        if(MainApp.WriteXliffPacket && xliffWriter != null) {
                            xliffWriter.XliffRoot.WriteTo(xdpWriter);
                        }
                        xdpWriter.WriteEndElement();
                    }
                    else {
                        // Format "s" produces yyyy-MM-ddTHH:mm:ss with no zone, so the time is
                        // first converted to UTC and "Z" is appended to mark it.
                        DateTime dateUtc = System.DateTime.Now;
                        dateUtc = dateUtc.ToUniversalTime();
                        string dateString = dateUtc.ToString("s") + "Z";
                        // The timeStamp attribute is set only on full-document saves, not on
                        // packet-only writes.
                        xdpDoc.DocumentElement.SetAttribute("timeStamp",dateString);
                        xdpDoc.WriteTo(xdpWriter);
                    }
                }
                catch(Exception e) {
                    // A failed write shows a dialog owned by MainApp and makes the method return
                    // false.
                    MessageBox.Show(MainApp,MainApp.GetResourceString("CouldNotSave"),MainApp.GetResourceString("Error"));
                    GuideTool.writeDebug("Could not save XDP: " + path);
                    GuideTool.writeDebug(e.Message);
                    GuideTool.writeDebug(e.ToString());
                    retVal = false;
                }
                finally {
                    if(xdpWriter != null) {
                        // Closing in finally releases the file handle even when writing threw.
                        xdpWriter.Close();
                    }

                    // This sits in finally, so the parent window is notified of new data after a
                    // failed non-preview write as well.
                    if(!isPreview) {
                        GuideTool.writeDebug("Sending WM_PLUGINNEWDATA message to Designer");
                        MainApp.PostToParent(Win32.WM_PLUGINNEWDATA);
                    }
                }
            }

            if(compress && guidesElement != null && guidesElement.HasChildNodes) {
                // Restores the uncompressed guide packet in the caller's document so later edits
                // see readable content.
                GuideUtils.UnzipGuidePacket(guidesElement);
            }
            
            return retVal;
        }

		
		// This is running in a separate thread
		public void generatePreview(object status) {
            // Runs on a worker thread; the status object must be an IProgressCallback, otherwise
            // the method returns at once without calling End.
            IProgressCallback progress = status as IProgressCallback;
            if(progress == null) return;

            try {
                bool result = false;
                // Sets a range of seven steps; this method makes three increments itself.
                progress.Begin(0,7);

                progress.Increment(1);
                string tmpPath = progress.BasePath + Path.DirectorySeparatorChar + "tmpPreview.xdp";
                if(!progress.IsAborting) {
                    // SavePacketOnly is cleared for the save so the preview file always holds the
                    // whole document, then restored.
                    bool wasPacketOnly = MainApp.SavePacketOnly;
                    MainApp.SavePacketOnly = false;
                    result = saveXDP(PreviewXDP,tmpPath,false,true);
                    MainApp.SavePacketOnly = wasPacketOnly;
                }

                progress.Increment(1);
                // Compilation runs only if the save succeeded and the callback asks for it. When
                // CompileRequired is false, the reported result is just the save result.
                if(result && progress.CompileRequired && !progress.IsAborting) {
                    result = createPreview(progress.BasePath,tmpPath);
                }
                progress.Increment(1);

                progress.Result = result;
            }
            catch(System.Threading.ThreadAbortException) {
                //interrupted, do nothing
            }
            catch(System.Threading.ThreadInterruptedException) {
                //interrupted, do nothing
            }
            finally {
                progress.End();
            }
        }

        /// <summary>
        /// Rebuilds tmpPreview.swf for the selected guide. It clears old outputs, resolves the
        /// guide's theme and custom SWCs, writes a guideArgs.tmp argument file, runs the compiler
        /// and then the injector, and writes the logs. Returns whether the SWF exists afterwards;
        /// the injector's outcome does not change the result.
        /// </summary>
        private bool createPreview(string basePath, string xdpPath) {
            string baseName = basePath + Path.DirectorySeparatorChar + "tmpPreview";
            string swfName = baseName  + ".swf";
            string swcName = baseName  + ".swc";

            GuideTool.writeDebug("createPreview:  Quick = " + ((MainApp.PreviewProgress!= null) ? MainApp.PreviewProgress.QuickPreview : false)
                   + ":: Inject = " + ((MainApp.PreviewProgress!= null) ? MainApp.PreviewProgress.PdfPreview : false));

            // Removing the old SWF makes the File.Exists check after compiling reflect only this
            // run.
            cleanPreviewDir(baseName);
            int i = 0;
            string refStyle = "";
            string guideName = "";
            // Without PreviewProgress the first guide (index 0) is used. A negative index skips
            // the guide lookup, leaving no theme and no custom SWC list.
            int guideIndex = 0;
            XmlNodeList ssList = null;
            if(MainApp.PreviewProgress != null) {
                guideIndex = MainApp.PreviewProgress.GuideIndex;
            }
            XmlNodeList guideList = GuideUtils.GetGuideList(PreviewXDP);
            if(guideIndex >= 0) {
                XmlElement guideElement = (XmlElement)guideList.Item(guideIndex);
                guideName = guideElement.GetAttribute("name");
                refStyle = guideElement.GetAttribute("style");
                GuideTool.writeDebug("Raw Preview Style: " + refStyle);
                // Without a style attribute the theme falls back to the wrapper attribute plus
                // ".swc"; for example, wrapper "basic" gives "basic.swc".
                if(refStyle.Length == 0) {
                    string wrapperName = guideElement.GetAttribute("wrapper");
                    refStyle = wrapperName + ".swc";
                }
                ssList = GuideUtils.GetCustomSWCList(guideElement);
            }
            // Used only as a log label, e.g. guide "Order" at index 2 gives "Order (2)".
            guideName = guideName + " (" + guideIndex + ")";

            if(MainApp.PreviewProgress != null) {
                MainApp.PreviewProgress.SetStatus(MainApp.GetResourceString("Compiling"));
                if(MainApp.PreviewProgress.IsAborting) return false;
            }

            // The temporary theme file keeps the tmpPreview base name but takes the style's
            // extension, so style "corp.css" gives tmpPreview.css. saveCSS is called with a save
            // path, no copy source and no dialog, so it asks the Flash host for the current CSS
            // and writes or compiles it there.
            if(refStyle.Length > 0) {
                m_ProcessOutput.Append("Saving theme SWC to temporary location..." + Environment.NewLine);
                FileInfo refInfo = new FileInfo(refStyle);
                swcName = swcName.Replace(".swc",refInfo.Extension);
                FileInfo swcInfo = new FileInfo(swcName);
                saveCSS(swcInfo.FullName,null,null,false);
                if(swcInfo != null && swcInfo.Exists) {
                    refStyle = swcInfo.FullName;
                } else {
                    // A null theme means no -T line is written to the argument file.
                    refStyle = null;
                    m_ProcessErr.Append("Error creating preview theme SWC" + Environment.NewLine);
                }
            }

            GuideTool.writeDebug("Resolved Preview Style: " + refStyle);
            if(MainApp.PreviewProgress != null) {
                MainApp.PreviewProgress.Increment(1);
                if(MainApp.PreviewProgress.IsAborting) return false;
            }


            // Paths are passed as Base64 of their UTF-8 bytes, so spaces and non-ASCII characters
            // reach the Java side as one token; for example, "C:\a" becomes "QzpcYQ==".
            UTF8Encoding encoding = new UTF8Encoding();
            string cmdArg = "";

            string cfgStr = "";
            

            FileInfo guideArgTmpFile = new FileInfo(PathList.TempDir + Path.DirectorySeparatorChar + "guideArgs.tmp");
            cmdArg += " -f " + Convert.ToBase64String(encoding.GetBytes(guideArgTmpFile.FullName));
            cmdArg += " -o " + Convert.ToBase64String(encoding.GetBytes(PathList.PreviewDir));

            cmdArg += " -C \"" + PathList.ExeDir + "/GAClientRuntime.swc\"";
            cmdArg += " -C \"" + PathList.ExeDir + "/XFAModel.swc\"";

            // The default is stored back on MainApp, so launchPreview later substitutes the same
            // locale into the page.
            if(MainApp.DocLocale == null || MainApp.DocLocale.Length == 0) MainApp.DocLocale = "en_US";

            cmdArg += " -l " + MainApp.DocLocale;
            // Adds the locale-specific resource SWCs from ExeDir/locale/<locale>/ next to the base
            // SWCs.
            cmdArg = cmdArg + " -C \"" + PathList.ExeDir + "/locale/" + MainApp.DocLocale + "/GAClientRuntime_rb.swc\"";
            cmdArg = cmdArg + " -C \"" + PathList.ExeDir + "/locale/" + MainApp.DocLocale + "/XFAModel_rb.swc\"";
			
            // Each custom SWC becomes a "-C=<absolute path>" line in the argument file; relative
            // hrefs are resolved against SourceDir.
            if(ssList != null) {
                for(i = 0;i < ssList.Count;i++) {
                    XmlElement ssInfo = (XmlElement)ssList.Item(i);
                    string href = ssInfo.GetAttribute("href");
                    FileInfo swcFile = new FileInfo(href);
                    if(!Path.IsPathRooted(href)) {
                        swcFile = new FileInfo(PathList.SourceDir + "/" + href);
                    }
                    cfgStr = cfgStr + "-C=" + swcFile.FullName + Environment.NewLine;
                }
            }
            if(refStyle != null && refStyle.Length > 0) {
                cfgStr = cfgStr + "-T=" + refStyle + Environment.NewLine;
            }
            // Index 0 adds no -n flag; only later guides are named by index.
            if(guideIndex > 0) {
                cmdArg = cmdArg + " -n " + Convert.ToString(guideIndex);
            }
            if(MainApp.PreviewProgress != null && MainApp.PreviewProgress.ExcludeScripting) {
                cmdArg += " -x ";
            }
            if(MainApp.PreviewProgress != null && MainApp.PreviewProgress.QuickPreview) {
                cmdArg += " -I ";
            }
            if(GuideTool.isDebug()) {
                cmdArg += " -d ";
            }
            // The XDP path is always the last line of the argument file, after any -C= and -T=
            // lines.
            cfgStr = cfgStr + xdpPath;
            // Deleting first means the file holds only this run's arguments.
            if(guideArgTmpFile.Exists) {
                guideArgTmpFile.Delete();
            }
            FileUtils.WriteFileContents(guideArgTmpFile.FullName,cfgStr);

			m_ProcessOutput.Append("Generating Preview for: " + guideName + Environment.NewLine);

            // Returns the command line used, not the process output; the output goes to the shared
            // buffers.
            string procLog = runJavaProcess("com/adobe/forms/guide/Guide",cmdArg);
            bool swfResult = File.Exists(swfName);
            GuideTool.writeDebug("Preview Created: " + swfResult);

            if(MainApp.PreviewProgress != null) {
                MainApp.PreviewProgress.Increment(1);
                if(MainApp.PreviewProgress.IsAborting) return false;
            }
			
			//Inject	
			GuideTool.writeDebug("Do PDFInject");
			// The injector reads and rewrites the same tmpPreview.pdf in PreviewDir. It runs even
			// when no SWF was produced, and whatever PdfPreview is set to, since that flag is only
			// logged above.
			string injectcmdArg = "";			
			string outputInjectFile = PathList.PreviewDir + Path.DirectorySeparatorChar + "tmpPreview.pdf";
			string inputInjectFile = outputInjectFile;					
			injectcmdArg += " -i " + Convert.ToBase64String(encoding.GetBytes(inputInjectFile));
			injectcmdArg += " -o " + Convert.ToBase64String(encoding.GetBytes(outputInjectFile));
			
			string pdfProcLog = runPreviewInjectJavaProcess("com/adobe/forms/fbInjector/Injector",injectcmdArg);
			procLog += Environment.NewLine + pdfProcLog;

            // Removes every *.cache file in PreviewDir once both processes have finished.
            string[] fileEntries = Directory.GetFiles(PathList.PreviewDir, "*.cache");
            foreach (string fileName in fileEntries) {
                File.Delete (fileName);
            }

            // The argument file is deleted only after a successful compile; after a failure it
            // stays in TempDir.
            if(guideArgTmpFile.Exists) {
                if(swfResult) {
                    guideArgTmpFile.Delete();
                }
            }
            
            // The preview log is overwritten with a time header, both command lines, the argument
            // file contents, and then the output and error buffers.
            string previewLogFile = PathList.PreviewDir + Path.DirectorySeparatorChar + PREVIEW_LOG;
            TextWriter tw = new StreamWriter(previewLogFile,false,new System.Text.UTF8Encoding());
            tw.WriteLine("## " + System.DateTime.Now.ToLongDateString() + " " + System.DateTime.Now.ToShortTimeString() + Environment.NewLine);
            tw.WriteLine(procLog + Environment.NewLine);
            tw.WriteLine(cfgStr);

            tw.WriteLine("");
            tw.WriteLine("**********************");
            tw.WriteLine("*** " + MainApp.GetResourceString("PreviewOutput") + " ***");
            tw.WriteLine("**********************");
            tw.WriteLine("");

            tw.WriteLine(m_ProcessOutput.ToString());

            tw.WriteLine("");
            tw.WriteLine("**********************");
            tw.WriteLine("*** " + MainApp.GetResourceString("PreviewErrors") + " ***");
            tw.WriteLine("**********************");
            tw.WriteLine("");

            tw.WriteLine(m_ProcessErr.ToString());
            tw.Close();

            // The error log gets only the error buffer, replacing any earlier content.
            string errorLogFile = PathList.PreviewDir + Path.DirectorySeparatorChar + ERROR_LOG;
            tw = new StreamWriter(errorLogFile,false,new System.Text.UTF8Encoding());
            tw.WriteLine(m_ProcessErr.ToString());
            tw.Close();

            return swfResult;
        }

        private void cleanPreviewDir(string baseName) {
            string swfName = baseName  + ".swf";
            if(File.Exists(swfName)) {
                File.Delete(swfName);
            }
            string mxmlName = baseName  + ".mxml";
            if(File.Exists(mxmlName)) {
                File.Delete(mxmlName);
            }
            string swcName = baseName  + ".swc";
            if(File.Exists(swcName)) {
                File.Delete(swcName);
            }
        }

        /// <summary>
        /// Appends a launch section to the preview log, updates the security file, fills the HTML
        /// template and opens the result. Returns "" on success or an error message. A
        /// security-file error is kept in rval and returned even if the page then opens, while a
        /// launch failure is only logged.
        /// </summary>
        public string launchPreview(int guideIndex, bool quickPreview, bool pdfPreview) {
            string previewLogFile = PathList.PreviewDir + Path.DirectorySeparatorChar + PREVIEW_LOG;
            TextWriter tw = new StreamWriter(previewLogFile,true,new System.Text.UTF8Encoding());
            tw.WriteLine("");
            tw.WriteLine("*****************************");
            tw.WriteLine("*** " + MainApp.GetResourceString("LaunchOutput") + " ***");
            tw.WriteLine("*****************************");
            tw.WriteLine("");

            string rval = "";
            try {
                tw.WriteLine(MainApp.GetResourceString("UpdatingSecurityFile"));
                FlashUtils.updateSecurityFile(PathList.GuideBuilderAppDataDir);
                tw.WriteLine(MainApp.GetResourceString("Success"));
            } catch(Exception xpt) {
                GuideTool.writeDebug(xpt.ToString());
                rval = MainApp.GetResourceString("Error") + ": " + MainApp.GetResourceString("CouldNotUpdateSecurityFile");                
                tw.WriteLine(rval);
                tw.WriteLine(xpt.ToString());
            }
            
            string swfPath = PathList.PreviewSWF;
            FileInfo swfFile = new FileInfo(swfPath);
            // Without the compiled SWF there is nothing to show, so the method stops here with an
            // error.
            if(!swfFile.Exists) {
                rval = MainApp.GetResourceString("Error") + ": " + MainApp.GetResourceString("PreviewNotFound");
                tw.WriteLine(rval + " (" + swfFile.FullName + ")");
                tw.Close();
                return rval;
            }

            FileInfo tmpHtmlFile = new FileInfo(PathList.PreviewDir + Path.DirectorySeparatorChar + "GuidePreview.html");
            FileInfo currHtmlFile = new FileInfo(tmpHtmlFile.DirectoryName + Path.DirectorySeparatorChar + "tmpGuidePreview.html");
            // The old page is deleted so the later existence check proves this run wrote it.
            if(currHtmlFile.Exists) {
                currHtmlFile.Delete();
            }

            try {
                string guideData = "";
                // Each templateDesigner instruction is scanned; the last one containing
                // DefaultPreviewDataFileName wins. For example, the value
                // "DefaultPreviewDataFileName data.xml" gives "data.xml", which is resolved under
                // SourceDir.
                XmlNodeList templateDesignerIns = PreviewXDP.SelectNodes("//processing-instruction(\"templateDesigner\")");
                string previewDataFile = null;
                if(templateDesignerIns.Count > 0) {
                    for(int i = 0;i < templateDesignerIns.Count;i++) {
                        XmlProcessingInstruction pi = (XmlProcessingInstruction)templateDesignerIns.Item(i);
                        if(pi.Value.IndexOf("DefaultPreviewDataFileName") >= 0) {
                            previewDataFile = pi.Value.Replace("DefaultPreviewDataFileName","");
                            previewDataFile = previewDataFile.Trim();
                        }
                    }
                }
                if(previewDataFile != null) {
                    FileInfo pdFile = new FileInfo(PathList.SourceDir + Path.DirectorySeparatorChar + previewDataFile);
                    if(pdFile.Exists) {
                        guideData = FileUtils.GetFileContents(pdFile.FullName);
                    }
                }
                // No data file, or an empty one, falls back to an empty <root/> document.
                if(guideData.Length == 0) {
                    guideData = "<root/>";
                }

                XmlElement dataNode = null;
                XmlDocument dataElts = new XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities named in the
                // data file.
                dataElts.XmlResolver = null;
                dataElts.LoadXml(guideData);
                XmlNamespaceManager ns = new XmlNamespaceManager(dataElts.NameTable);
                ns.AddNamespace("xdp","http://ns.adobe.com/xdp/");
                ns.AddNamespace("xfa","http://www.xfa.org/schema/xfa-data/1.0/");

                // Data whose root name starts with "xdp" is used in place by finding its xfa:data
                // node. Any other root is wrapped as xdp:xdp > xfa:datasets > xfa:data > original
                // root; for example, <order/> ends up inside the data element.
                if(dataElts.DocumentElement.LocalName.StartsWith("xdp")) {
                    dataNode = (XmlElement)dataElts.DocumentElement.SelectSingleNode("//xfa:data",ns);
                } else {
                    XmlDocument newElts = new XmlDocument();
                    dataNode = (XmlElement)newElts.AppendChild(newElts.CreateElement("xdp:xdp",ns.LookupNamespace("xdp")));
                    dataNode = (XmlElement)dataNode.AppendChild(newElts.CreateElement("xfa:datasets",ns.LookupNamespace("xfa")));
                    dataNode = (XmlElement)dataNode.AppendChild(newElts.CreateElement("xfa:data"));
                    dataNode.AppendChild(newElts.ImportNode(dataElts.DocumentElement,true));
                    dataElts = newElts;
                }
                if(dataNode != null) {
                    XmlElement urlNode = dataElts.CreateElement("FSBASEURL_");
                    urlNode.InnerText = "file:///" + PathList.SourceDir.Replace("\\","/");
                    if(dataNode.HasChildNodes) {
                        dataNode.InsertBefore(urlNode,dataNode.FirstChild);
                    } else {
                        dataNode.AppendChild(urlNode);
                    }
                }
                // The whole data document is URL-encoded as UTF-8. HttpUtility leaves apostrophes
                // unencoded, so the replace makes sure the value carries none.
                guideData = System.Web.HttpUtility.UrlEncode(dataElts.OuterXml,System.Text.Encoding.UTF8);
                guideData = guideData.Replace("'","%27");
                string pdfUrl = "tmpPreview.pdf";
                
                string guideDef = "";
                string guideName = null;
                // Quick preview sends the selected guide's own XML, deflated, then Base64-encoded
                // and URL-encoded. An empty name attribute becomes null, so the page receives the
                // index instead.
                if(quickPreview) {
                    XmlNodeList guideList = GuideUtils.GetGuideList(PreviewXDP);
                    XmlElement guideElement = (XmlElement)guideList.Item(guideIndex);
                    guideName = guideElement.GetAttribute("name");
                    if(guideName != null && guideName.Length == 0) guideName = null;

                    UTF8Encoding encoding = new UTF8Encoding();
                    byte[] bytes = encoding.GetBytes(guideElement.OuterXml);
                    guideDef = System.Convert.ToBase64String(ZipUtils.Deflate(bytes));
                    guideDef = System.Web.HttpUtility.UrlEncode(guideDef);
                }

                // Without the GuidePreview.html template no page is written, and the check after
                // this block reports the error.
                if(tmpHtmlFile.Exists) {
                    string fileStr = FileUtils.GetFileContents(tmpHtmlFile.FullName);
                    fileStr = fileStr.Replace("@@debug@@","0");
                    fileStr = fileStr.Replace("@@pdfPreview@@",pdfPreview ? "1" : "0");
                    fileStr = fileStr.Replace("@@swfUrl@@","tmpPreview");
                    fileStr = fileStr.Replace("@@pdfUrl@@",pdfUrl);
                    fileStr = fileStr.Replace("@@defaultData@@",guideData);
                    fileStr = fileStr.Replace("@@guideDef@@",guideDef);
                    fileStr = fileStr.Replace("@@guideName@@",(guideName != null) ? guideName : guideIndex.ToString());
                    fileStr = fileStr.Replace("@@locale@@",MainApp.DocLocale);
                    fileStr = fileStr.Replace("@@submitAll@@","false");
                    fileStr = fileStr.Replace("@@playerProductInstallUrl@@","playerProductInstall");
                    fileStr = fileStr.Replace("@@AC_OETags@@","AC_OETags.js");
                    fileStr = fileStr.Replace("@@history@@","history.js");
                    fileStr = fileStr.Replace("@@history.css@@","history.css");
                    fileStr = fileStr.Replace("@@lcguide@@","lcguide.js");
                    FileUtils.WriteFileContents(currHtmlFile.FullName,fileStr);
                }
            } catch(Exception xpt) {
                GuideTool.writeDebug(xpt.ToString());
                tw.WriteLine(rval);
                tw.WriteLine(xpt.ToString());
            }

            // FileInfo caches what it learned from the earlier Exists call, so it must be
            // refreshed to see the newly written file.
            currHtmlFile.Refresh();
            if(!currHtmlFile.Exists) {
                rval = MainApp.GetResourceString("Error") + ": " + MainApp.GetResourceString("CouldNotUpdateHTMLFile");
                tw.WriteLine(rval + " (" + currHtmlFile.FullName + ")");
                tw.Close();
                return rval;
            }
            
            try {
                tw.WriteLine(MainApp.GetResourceString("Launching",currHtmlFile.FullName));
                // With the default shell execution, the HTML file opens in whatever program is
                // registered for it, running from the preview directory.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.WorkingDirectory = currHtmlFile.DirectoryName;
                startInfo.FileName = currHtmlFile.FullName;
                System.Diagnostics.Process.Start(startInfo);
                tw.WriteLine(MainApp.GetResourceString("Success"));
            } catch(Exception xpt) {
                GuideTool.writeDebug(xpt.ToString());
                tw.WriteLine(MainApp.GetResourceString("Error") + ": " + MainApp.GetResourceString("CouldNotLaunchBrowser"));
                tw.WriteLine(xpt.ToString());
            }
            tw.Close();

            return rval;
        }

		// saveAs is just the saveAs path, null for not specified (use current path)
		// filter is the filter to use in the save dialog
		// copyFrom is the path of a default theme file to copy from.  If null, don't copy
        // Return value is either null for cancel, an error message starting with '??' or the relative path of
        // the file that was saved.
        public string saveCSS(string saveAs, string filter, string copyFrom, bool showDialog) {
            string rval = null;
            string path = null;
            string cssStr = null;
            string cssDirtyFlags = null;
            UTF8Encoding encoding = new UTF8Encoding();
            DialogResult result;
			
            if(saveAs == null) {
                // Repeats while the user chooses Retry and the source file is still missing;
                // Cancel returns null.
                do {
                    result = DialogResult.OK;
                    if(!File.Exists(MainApp.SourcePath)) {
                        result = MessageBox.Show(MainApp,MainApp.GetResourceString("FormTemplateNotSaved"),MainApp.GetResourceString("BaseTitle"),MessageBoxButtons.RetryCancel,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
                    }
                } while(result == DialogResult.Retry);
                if(result == DialogResult.Cancel) return rval;
            }

            // A built-in theme is copied only if the CSS in the editor is unchanged. Changed CSS
            // discards the copy and forces the save dialog.
            FileInfo defaultTheme = getDefaultThemeFile(copyFrom);
            if(defaultTheme != null && MainApp.isCSSDirty()) {
                defaultTheme = null;
                showDialog = true;
            }

            if(defaultTheme == null) {
                // From here copyFrom is not used again; the CSS comes from the Flash host instead.
                copyFrom = null;
                try {
                    XmlElement funcXml = FlashUtils.createXMLRequest(FlashUtils.FUNC_GETCSS,null,null);
                    string retXml = MainApp.CallFlashFunction(funcXml.OuterXml);
                    if(retXml != null) {
                        XmlDocument doc = new XmlDocument();
                        doc.PreserveWhitespace = false;
                        doc.LoadXml(retXml);
                        doc.Normalize();
                        XmlElement docRoot = doc.DocumentElement;
                        XmlNodeList strList = docRoot.SelectNodes("//string");
                        // Flash returns three strings in order: the theme path, the Base64 UTF-8
                        // CSS, and the dirty flags. If fewer than three are returned, this throws,
                        // and the error is returned as a ?? message.
                        path = strList.Item(0).InnerText;
                        cssStr = strList.Item(1).InnerText;
                        cssDirtyFlags = strList.Item(2).InnerText;
                        cssStr = encoding.GetString(System.Convert.FromBase64String(cssStr));
                    }
                }
                catch(Exception e) {
                    GuideTool.writeDebug("Error occurred during request for CSS from Flash");
                    GuideTool.writeDebug(e.Message);
                    GuideTool.writeDebug(e.ToString());
                    // Any failure in the request or in decoding yields a "??" message carrying the
                    // exception text.
                    return "??" + e.ToString();
                }
            } else {
                // Copying a built-in theme never shows a dialog; its bare file name is resolved
                // against SourceDir further down.
                showDialog = false;
                path = defaultTheme.Name;
            }


            FileInfo finfo;
            // path must be set here. A Flash request with no answer leaves it null, and this
            // block then throws.
            if(showDialog) {
                finfo = null;
                // The suggested name always ends in .swc and loses the reserved prefix; for
                // example, "ga.wrappers.blue.css" is offered as "blue.swc".
                path = path.Replace(".css",".swc");

                if(Path.IsPathRooted(path)) {
                    finfo = new FileInfo(path);
                } else {
                    finfo = new FileInfo(PathList.SourceDir + Path.DirectorySeparatorChar + path);
                }

                bool correctPath = true;
                GBSaveFileDialog dlg;
                // Reopens the dialog until the choice is acceptable. A cancel gives a null path,
                // which is accepted and ends the method with null unless saveAs is set.
                do {
                    dlg = new GBSaveFileDialog(MainApp.Culture);
                    dlg.FileName = finfo.Name.Replace(DEFAULT_STYLE_PREFIX,"");
                    dlg.RootDirectory = dlg.InitialDirectory = finfo.DirectoryName;
                    dlg.DefaultExt = "swc";
                    dlg.Filter = filter;
                    dlg.Title = MainApp.GetResourceString("SaveStyleAs");

                    // With a repository, the dialog is rooted at the directory the atom resolves
                    // to and works as a directory dialog.
                    if(MainApp.RepositoryId > 0) {
                        dlg.RootDirectory = Win32.GetFileFromAtom(MainApp.RepositoryId);
                        dlg.UseDirectoryDialog = true;
                    }

                    DialogResult r = dlg.ShowDialog(MainApp);

                    if(r == DialogResult.OK) {
                        path = dlg.FileName;
                    } else {
                        path = null;
                    }
                    // A chosen name containing the reserved prefix is refused; for example,
                    // "ga.wrappers.x.swc" reopens the dialog after a warning.
                    correctPath = (path == null || path.IndexOf(DEFAULT_STYLE_PREFIX) == -1);

                    if(correctPath && path != null && MainApp.RepositoryId > 0) {
                        // In repository mode, the chosen path must contain the repository root
                        // directory.
                        correctPath = (path.IndexOf(dlg.RootDirectory) > -1);
                    }

                    if(!correctPath) {
                        MessageBox.Show(MainApp,MainApp.GetResourceString("InvalidRepositoryPath"),MainApp.GetResourceString("BaseTitle"),MessageBoxButtons.OK,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button1);
                    }

                } while (!correctPath);
            }

            // A non-empty saveAs always wins over the path from the Flash host or from the dialog.
            if(saveAs != null && saveAs.Length > 0) {
                path = saveAs;
            }

            if(path != null && path.Length > 0) {
                FileInfo refInfo = new FileInfo(path);
                if(!Path.IsPathRooted(path)) {
                    refInfo = new FileInfo(PathList.SourceDir + Path.DirectorySeparatorChar + path);
                }
                // A read-only target is made writable in repository mode; otherwise the save stops
                // with a "??" message.
                if(refInfo.Exists && ((refInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)) {
                    if(MainApp.RepositoryId > 0) {
                        refInfo.Attributes = FileAttributes.Normal;
                    }
                    else {
                        GuideTool.writeDebug("Error: Theme file is read only: " + refInfo.FullName);
                        return "??" + MainApp.GetResourceString("CouldNotSaveStyle");
                    }
                }
                // The SWC sits next to the target with its extension swapped, so "theme.css" gives
                // "theme.swc".
                string swcFileName = refInfo.Name;
                swcFileName = swcFileName.Replace(refInfo.Extension,".swc");
                string swcFilePath = refInfo.DirectoryName + Path.DirectorySeparatorChar + swcFileName;
                
                // The built-in file is copied over the SWC path and its relative path is returned.
                // cssStr is then cleared, so the CSS branch is skipped and the "CSS is empty"
                // debug line is written.
                if(defaultTheme != null) {
                    try {
                        File.Copy(defaultTheme.FullName,swcFilePath,true);
                        rval = FileUtils.GetRelativeFileName(PathList.SourceDir,swcFilePath);
                    }
                    catch(Exception e) {
                        rval = "??" + e.ToString();
                        GuideTool.writeDebug("Error: Copying from default style failed");
                        GuideTool.writeDebug(e.Message);
                        GuideTool.writeDebug(e.ToString());
                    }
                    cssStr = null;
                }

                
                
                if(cssStr != null && cssStr.Length > 0) {
                    try {
                        // An .swc target gets its CSS through a temporary file that is compiled
                        // into the SWC. Any other target gets the CSS written directly, and its
                        // relative path is returned.
                        bool swcInput = refInfo.Extension.ToLower().Equals(".swc");
                        string cssFilePath = refInfo.FullName;
                        bool deleteCSS = false;
                        if(swcInput) {
                            cssFilePath = System.IO.Path.GetTempFileName();
                            deleteCSS = true;
                        }
                        FileUtils.WriteFileContents(cssFilePath,cssStr);
                        rval = FileUtils.GetRelativeFileName(PathList.SourceDir,cssFilePath);
                        GuideTool.writeDebug("CSS Path: " + cssFilePath);

                        if(swcInput) {
                            // The SWC's current write time, or now when none exists, is the
                            // reference for telling whether the compile produced a newer file.
                            DateTime refTime = DateTime.Now;
                            if(File.Exists(swcFilePath)) {
                                refTime = File.GetLastWriteTime(swcFilePath);
                            }

                            string cmdArg = "";
                            // The argument file starts with the fixed entry name "style.css"
                            // followed by the CSS source path.
                            cmdArg += "style.css" + Environment.NewLine;
                            cmdArg += cssFilePath + Environment.NewLine;

                            ArrayList cssFilesNotFound = new ArrayList();
                            // The dirty flags split on ';' and are treated as pairs. Even
                            // positions are copied as written, and odd positions are resolved
                            // against the root of ExeDir's drive and checked for existence. For
                            // "X;Y", X passes through and Y is resolved and checked. Empty entries
                            // are skipped but still count toward the position.
                            if(cssDirtyFlags != null && cssDirtyFlags.Length > 0) {
                                char[] splitChar = {';',};
                                string[] flags = cssDirtyFlags.Split(splitChar);
                                for(int i = 0;i < flags.Length;i++) {
                                    string iStr = flags[i];
                                    if(iStr.Length > 0) {
                                        if(i % 2 != 0) {
                                            DirectoryInfo rootInfo = new DirectoryInfo(PathList.ExeDir);

                                            iStr = FileUtils.GetAbsoluteFile(rootInfo.Root.FullName,iStr).FullName;
                                            if(!File.Exists(iStr)) {
                                                cssFilesNotFound.Add(iStr);
                                            }
                                        }
                                        cmdArg = cmdArg + iStr + Environment.NewLine;
                                    }
                                }
                            }

                            FileInfo swcArgTmpFile = new FileInfo(PathList.TempDir + Path.DirectorySeparatorChar + "swcArgs.tmp");

                            FileUtils.WriteFileContents(swcArgTmpFile.FullName,cmdArg);

                            // Both paths are Base64 of UTF-8, the same encoding createPreview uses
                            // for its paths.
                            string javaCmd = "-o " + Convert.ToBase64String(encoding.GetBytes(swcFilePath));
                            javaCmd += " -f " + Convert.ToBase64String(encoding.GetBytes(swcArgTmpFile.FullName));

                            // The compiler's output and errors land in the shared buffers, which
                            // the check below reads.
                            runJavaProcess("com/adobe/forms/guide/Theme",javaCmd);

                            rval = FileUtils.GetRelativeFileName(PathList.SourceDir,swcFilePath);

                            // The argument file is kept whenever no SWC exists, so a failed
                            // compile leaves it behind.
                            if(swcArgTmpFile.Exists && File.Exists(swcFilePath)) {
                                swcArgTmpFile.Delete();
                            }

                            if(deleteCSS) {
                                File.Delete(cssFilePath);
                            }

                            GuideTool.writeDebug("SWC Path: " + swcFilePath);
                            GuideTool.writeDebug("Relative SWC Path: " + rval);


                            string errorLogFile = PathList.PreviewDir + Path.DirectorySeparatorChar + ERROR_LOG;
                            TextWriter tw = new StreamWriter(errorLogFile,false,new System.Text.UTF8Encoding());
                            tw.WriteLine(m_ProcessErr.ToString());
                            tw.Close();

                            // A ?? result is set only when this holds (no SWC, or one no newer
                            // than refTime) and there is stderr output or a missing dirty-flag
                            // file. Otherwise the relative SWC path is returned.
                            if(!File.Exists(swcFilePath) || DateTime.Compare(File.GetLastWriteTime(swcFilePath),refTime) <= 0) {
                                // The error buffer still holds text from any earlier process run
                                // since the last clearOutputBuffers, and that text also produces
                                // this "??" result.
                                if(m_ProcessErr.Length > 0) {
                                    rval = "??" + m_ProcessErr.ToString();
                                } else if(cssFilesNotFound.Count > 0) {
                                    rval = "??" + MainApp.GetResourceString("CouldNotSaveStyle2") + "\n\n";
                                    foreach(string fileName in cssFilesNotFound) {
                                        rval = rval + fileName + "\n";
                                    }
                                    rval += "\n\n";
                                    rval += MainApp.GetResourceString("ReImportCustomCSS");
                                }
                                GuideTool.writeDebug("Error: Saving styles failed");
                                GuideTool.writeDebug("Result: " + rval);
                            }
                        }
                    }
                    catch(Exception e) {
                        // A failure while writing or compiling returns "??" with the exception
                        // text, replacing any path already set.
                        rval = "??" + e.ToString();
                        GuideTool.writeDebug("Error: Saving styles failed");
                        GuideTool.writeDebug(e.Message);
                        GuideTool.writeDebug(e.ToString());
                    }

                } else {
                    GuideTool.writeDebug("Error: CSS is empty");
                }
            }
            return rval;
        }

		/// <summary>
		/// Runs for each stderr line a process reports; each line is stored with a newline.
		/// </summary>
		private void writeErrInfo(object sender, DataReceivedEventArgs e) {
			m_ProcessErr.Append(e.Text + Environment.NewLine);
		}

		/// <summary>
		/// Runs for each stdout line; the text feeds the preview log.
		/// </summary>
		private void writeOutputInfo(object sender, DataReceivedEventArgs e) {
			m_ProcessOutput.Append(e.Text + Environment.NewLine);
		}

		/// <summary>
		/// Only writes a debug line naming the finished executable.
		/// </summary>
		private void processCompleted(object sender, EventArgs e) {
			if(sender is ProcessCaller) {
				GuideTool.writeDebug("DEBUG: Process " + ((ProcessCaller)sender).FileName + " completed");
			}
		}
 
		private void processCancelled(object sender, EventArgs e) {
			if(sender is ProcessCaller) {
				GuideTool.writeDebug("DEBUG: Process " + ((ProcessCaller)sender).FileName + " cancelled");
			}
		}

        /// <summary>
        /// Matches only the file name, ignoring case and the directory of the given path, against
        /// the built-in files in ExeDir\swf\styles. For example, "C:\any\Blue.CSS" matches
        /// "blue.css". Returns null for a null or empty path or when nothing matches.
        /// </summary>
        public FileInfo getDefaultThemeFile(string path) {

            if(path == null || path.Length == 0) {
                return null;
            }

            FileInfo csspath = new FileInfo(path);
            FileInfo defaultCSS = null;

            DirectoryInfo dinfo = new DirectoryInfo(PathList.ExeDir + "\\swf\\styles");
            foreach(FileInfo f in dinfo.GetFiles()) {
                if(f.Name.ToLower().Equals(csspath.Name.ToLower()))
                {
                    defaultCSS = f;
                    break;
                }
            }

            return defaultCSS;
        }
		
		/// <summary>
		/// Looks for a JRE first in DesignerDir\jre, then in the grandparent of ExeDir plus \jre,
		/// then in ExeDir\jre. A missing JRE or SDK is recorded in the error buffer but the start
		/// is still attempted. Blocks until the process ends and returns the full command line for
		/// the logs.
		/// </summary>
		private string runJavaProcess(string mainClass, string args) {
			string jreDir = null;

			string designerDir = PathList.DesignerDir;
			if(designerDir == null) {
				DirectoryInfo exeDir = new DirectoryInfo(PathList.ExeDir);
				try {
					// When there is no grandparent directory, the resulting exception is swallowed
					// and designerDir stays null.
					exeDir = exeDir.Parent.Parent;
					designerDir = exeDir.FullName;
				}
				catch {}
			}
			if(designerDir != null) {
				DirectoryInfo dir = new DirectoryInfo(designerDir + "\\jre");
				if(dir.Exists) {
					jreDir = dir.FullName;
				}
			}
			if(jreDir == null || jreDir.Length == 0) {
				jreDir = PathList.ExeDir + "\\jre";
			}

			if(!Directory.Exists(jreDir)) {
				m_ProcessErr.Append(MainApp.GetResourceString("Error") + ": " +MainApp.GetResourceString("JRENotFound") + Environment.NewLine);
				GuideTool.writeDebug("Error: Could not find JRE at: " + jreDir);
			}

			string flexSDK = PathList.ExeDir + "\\flexsdk";
			if(!Directory.Exists(flexSDK)) {
				m_ProcessErr.Append(MainApp.GetResourceString("Error") + ": " +MainApp.GetResourceString("FlexSDKNotFound") + Environment.NewLine);
				GuideTool.writeDebug("Error: Could not find FlexSDK at: " + flexSDK);
			}

            string jvmArgs = "-Xmx128m";
            FileInfo jvmFile = new FileInfo(flexSDK + Path.DirectorySeparatorChar + "bin\\jvm.config");
            if(jvmFile.Exists) {
                string jvmContent = FileUtils.GetFileContents(jvmFile.FullName);
                // Reads the text after "java.args=" up to the next newline, e.g.
                // "java.args=-Xmx512m" then a newline gives "-Xmx512m". With no newline after it,
                // or an empty value, the -Xmx128m default stays.
                int argsIndex = jvmContent.IndexOf("java.args=");
                if(argsIndex > -1) {
                    argsIndex += "java.args=".Length;
                    int endOfLineIndex = jvmContent.IndexOf(Environment.NewLine,argsIndex);
                    if(endOfLineIndex > argsIndex) {
                        jvmArgs = jvmContent.Substring(argsIndex,endOfLineIndex - argsIndex);
                        jvmArgs = jvmArgs.Trim();
                    }
                }
            }

            GuideTool.writeDebug("JVM Args: " + jvmArgs);
            ProcessCaller process = new ProcessCaller(MainApp);
            process.FileName = jreDir + "\\bin\\java.exe";
            string procArgs = jvmArgs;

            char[] delArgs = {'_',};
            // Split always returns at least one part, so the language is always set. "de_DE" adds
            // language de and country DE, while "en" adds only the language.
            string[] locales = MainApp.Locale.Split(delArgs);
            if(locales.Length >= 1) {
                procArgs += " -Duser.language=" + locales[0];
            }
            if(locales.Length >= 2) {
                procArgs += " -Duser.country=" + locales[1];
            }

            // Semicolon-separated classpath with the SDK's mxmlc.jar and the two generator jars;
            // FLEXHOME points the compiler at the SDK directory.
            procArgs += " -DFLEXHOME=\"" + flexSDK + "\" -classpath \"" + flexSDK + "/lib/mxmlc.jar;" + PathList.ExeDir + "/preview/adobe-flex-guide-generator.jar;" + PathList.ExeDir + "/preview/adobe-flex-xfamodel-generator.jar\" " + mainClass + " ";
			if(args != null && args.Length > 0) {
				procArgs = procArgs + args;
			}

			process.Arguments = procArgs;
			// Each call creates a new ProcessCaller, so the handlers are attached once per run.
			process.StdErrReceived += new DataReceivedHandler(this.writeErrInfo);
			process.StdOutReceived += new DataReceivedHandler(this.writeOutputInfo);
			process.Completed += new EventHandler(this.processCompleted);
			process.Cancelled += new EventHandler(this.processCancelled);

			process.Start();
			// The running process is exposed on MainApp only for the duration of the wait and
			// cleared afterwards.
			MainApp.CurrentProcess = process;
			process.WaitUntilDone();
			MainApp.CurrentProcess = null;

			return process.FileName + " " + process.Arguments;
		}

		/// <summary>
		/// Uses the same JRE lookup and missing-directory checks as runJavaProcess. It differs in
		/// fixed JVM options, no jvm.config, no FLEXHOME, its own classpath, and it does not set
		/// MainApp.CurrentProcess.
		/// </summary>
		private string runPreviewInjectJavaProcess(string mainClass, string args) {
			string jreDir = null;

			string designerDir = PathList.DesignerDir;
			if(designerDir == null) {
				DirectoryInfo exeDir = new DirectoryInfo(PathList.ExeDir);
				try {
					exeDir = exeDir.Parent.Parent;
					designerDir = exeDir.FullName;
				}
				catch {}
			}
			if(designerDir != null) {
				DirectoryInfo dir = new DirectoryInfo(designerDir + "\\jre");
				if(dir.Exists) {
					jreDir = dir.FullName;
				}
			}
			if(jreDir == null || jreDir.Length == 0) {
				jreDir = PathList.ExeDir + "\\jre";
			}
			if(!Directory.Exists(jreDir)) {
				m_ProcessErr.Append(MainApp.GetResourceString("Error") + ": " +MainApp.GetResourceString("JRENotFound") + Environment.NewLine);
				GuideTool.writeDebug("Error: Could not find JRE at: " + jreDir);
			}

			string flexSDK = PathList.ExeDir + "\\flexsdk";
			if(!Directory.Exists(flexSDK)) {
				m_ProcessErr.Append(MainApp.GetResourceString("Error") + ": " +MainApp.GetResourceString("FlexSDKNotFound") + Environment.NewLine);
				GuideTool.writeDebug("Error: Could not find FlexSDK at: " + flexSDK);
			}
		
			// A larger fixed heap, plus the JVM property that turns off its canonical path cache.
			String jvmArgs = "-Xmx384m -Dsun.io.useCanonCaches=false";
			
			GuideTool.writeDebug("InJECT JVM Args: " + jvmArgs);
			ProcessCaller process = new ProcessCaller(MainApp);
			process.FileName = jreDir + "\\bin\\java.exe";
			string procArgs = jvmArgs;

			char[] delArgs = {'_',};
			string[] locales = MainApp.Locale.Split(delArgs);
			if(locales.Length >= 1) {
				procArgs += " -Duser.language=" + locales[0];
			}
			if(locales.Length >= 2) {
				procArgs += " -Duser.country=" + locales[1];
			}
			procArgs += " -classpath \"" + PathList.ExeDir + "/preview/FormBridgeInjector.jar;" + PathList.ExeDir + "/preview/pdfcore.jar;"  +
													   PathList.ExeDir + "/preview/pdfservices.jar;"  + 
													   PathList.ExeDir + "/preview/rideau.jar;"  + 
													   PathList.ExeDir + "/preview/aglj32.jar;"  + 
													   PathList.ExeDir + "/preview/adobe-flex-xfamodel-generator.jar;\" "  + 
													   mainClass + " ";
			
			if(args != null && args.Length > 0) {
				procArgs = procArgs +  args + " ";
			}

			process.Arguments = procArgs;
			process.StdErrReceived += new DataReceivedHandler(this.writeErrInfo);
			process.StdOutReceived += new DataReceivedHandler(this.writeOutputInfo);
			process.Completed += new EventHandler(this.processCompleted);
			process.Cancelled += new EventHandler(this.processCancelled);

			process.Start();
			process.WaitUntilDone();
			
			return process.FileName + " " + process.Arguments;
		}

        
        /// <summary>
        /// Asks the Flash host for dependent files and returns every &lt;string&gt; node in the
        /// reply, or null when there is no reply.
        /// </summary>
        public XmlNodeList GetDependentFiles() {
            XmlElement funcXml =  FlashUtils.createXMLRequest(FlashUtils.FUNC_GETDEPENDENTFILES,null,null);
            string retXml = MainApp.CallFlashFunction(funcXml.OuterXml);
            XmlNodeList fileList = null;
            if(retXml != null) {
                XmlDocument doc = new XmlDocument();
                doc.PreserveWhitespace = false;
                doc.LoadXml(retXml);
                doc.Normalize();
                XmlElement docRoot = doc.DocumentElement;
                fileList = docRoot.SelectNodes("//string");
            }
            return fileList;
        }
        
		/// <summary>
		/// A rooted path is used as given. A relative one is tried by its file name in
		/// ExeDir\swf\styles, then under SourceDir, then defaultPath in the styles directory.
		/// Returns the full path of the first existing file or null. For example, "sub/blue.swc"
		/// finds styles\blue.swc before SourceDir\sub\blue.swc.
		/// </summary>
		public string validateThemePath(string path, string defaultPath) {
			FileInfo refInfo = new FileInfo(path);
			
			if(!Path.IsPathRooted(path)) {
                FileInfo testInfo = new FileInfo(PathList.ExeDir + "\\swf\\styles\\" + refInfo.Name);
                if(testInfo.Exists) {
                    refInfo = testInfo;
                } else {
                    refInfo = new FileInfo(PathList.SourceDir + Path.DirectorySeparatorChar + path);
                    if(!refInfo.Exists && defaultPath != null) {
                        refInfo = new FileInfo(testInfo.DirectoryName + Path.DirectorySeparatorChar + defaultPath);
                    }
                }
			}

            if(refInfo != null && refInfo.Exists) {
                return refInfo.FullName;
            }
            return null;
		}

        /// <summary>
        /// Returns true only if the runtime SWC and every custom SWC of the guide have the same
        /// write time recorded by the previous call. The first call for a guide records the times
        /// and returns false; an unchanged second call returns true.
        /// </summary>
        public bool validateSwcTimestamps(int guideIndex) {
            bool rval = true;
            
            // With no preview document there is nothing to compare, so the result is true.
            if(PreviewXDP == null) return rval;

            if(m_Timestamps == null) {
                m_Timestamps = new Hashtable();
            } else {
                // The cache is dropped when its first key does not start with this guide index, so
                // times are compared for one guide at a time.
                if(m_Timestamps.Count > 0) {
                    ICollection tsKeys = m_Timestamps.Keys;
                    string[] keyArray = new string[tsKeys.Count];
                    tsKeys.CopyTo(keyArray,0);
                    string firstKey = keyArray[0];
                    if(!firstKey.StartsWith(guideIndex.ToString())) {
                        m_Timestamps = new Hashtable();
                    }
                }
            }

            XmlNodeList guideList = GuideUtils.GetGuideList(PreviewXDP);
            // A negative index checks nothing and returns true.
            if(guideIndex >= 0) {
                XmlElement guideElement = (XmlElement)guideList.Item(guideIndex);
                ArrayList swcPaths = new ArrayList();
                swcPaths.Add(PathList.ExeDir + Path.DirectorySeparatorChar + "GAClientRuntime.swc");
                XmlNodeList ssList = GuideUtils.GetCustomSWCList(guideElement);
                for(int i = 0; i < ssList.Count;i++) {
                    XmlElement ssInfo = (XmlElement)ssList.Item(i);
                    string href = ssInfo.GetAttribute("href");
                    swcPaths.Add(href);
                }
                for(int i = 0;i < swcPaths.Count;i++) {
                    string swcPath = (string)swcPaths[i];
                    FileInfo swcFile = new FileInfo(swcPath);
                    // Relative hrefs are resolved against SourceDir, but the key keeps the href as
                    // written.
                    if(!Path.IsPathRooted(swcPath)) {
                        swcFile = new FileInfo(PathList.SourceDir + Path.DirectorySeparatorChar + swcPath);
                    }
                    DateTime currentTimestamp = swcFile.LastWriteTime;
                    string tsKey = guideIndex.ToString() + ":" + swcPath;
                    // A key not seen before counts as changed, so a newly added SWC makes the
                    // result false once.
                    if(m_Timestamps.Contains(tsKey)) {
                        DateTime prevTimestamp = (DateTime)m_Timestamps[tsKey];
                        if(DateTime.Compare(currentTimestamp,prevTimestamp) != 0) {
                            rval = false;
                        }
                    } else {
                        rval = false;
                    }
                    // Every entry is updated even after a mismatch, so the next call compares
                    // against this call's times.
                    m_Timestamps[tsKey] = currentTimestamp;
                }
            }
            return rval;
        }
    }
}

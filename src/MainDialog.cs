/*
 * Hosts an embedded Flash player in a Windows Form and acts as its bridge to the file system, the
 * clipboard, help and an optional parent window. Flash calls arrive in onFunctionCallFromFlash,
 * which dispatches on the method name and answers through SetReturnValue. Slow work goes to
 * launcher threads, and the handler immediately returns the callback name that the launcher was
 * given. Calls back into Flash go through CallFlashFunction, which does nothing until the first
 * templateLoaded call sets mbFlashPlayerReady. Outside standalone mode, PostToParent and WndProc
 * carry a message handshake with the parent window, and the mb… flags hold its state across save
 * and close.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Web;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;
using System.Collections;
using System.Globalization;
using System.Resources;
using AxShockwaveFlashObjects;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using Adobe.Flash.Container.Utils;
using System.Timers;

namespace Adobe.Flash.Container
{
    public class MainDialog : Form
    {
		public const string DEFAULT_SWF				= "ActivityGuideUI";
		/// <summary>
		/// Clipboard and drag-and-drop format name checked by getOleData and handleDragEnter; its
		/// payload is read as UTF-16 text, and everything through the first space is dropped.
		/// </summary>
		private const string OLE_DATA_FORMAT		= "CF_XFANODEPATH";
		/// <summary>
		/// Lower and upper bounds that handleSetWidth applies to widths requested by Flash.
		/// </summary>
		public const int WIDTH_MIN					= 524;
		public const int WIDTH_MAX					= 1024;

#region Vars
		private GuideManager gm;
		public FileUtils PathList;
		public Arguments ArgList;
		/// <summary>
		/// Window handle that PostToParent posts to; it stays zero from the constructor until the
		/// caller sets it.
		/// </summary>
		public int ParentHwnd;
		/// <summary>
		/// Sent as wParam by PostToParent(msg, lParam); when it is zero, the message's wParam stays
		/// zero.
		/// </summary>
		public int PluginID;
		/// <summary>
		/// -1 by default. Any value above -1 lets an empty SourcePath fall back to the file behind
		/// this atom, and a value above 0 switches file picking to the parent's repository dialog.
		/// </summary>
		public int RepositoryId;
        public bool SavePacketOnly;
        public bool WriteXliffPacket;
        public bool DebugMode;
		private XmlDocument m_XdpDoc;
		private string m_XDPPath;
		private string m_SourcePath;
		/// <summary>
		/// -1 until DocumentID is set; PostToParent(msg) sends it as lParam only when it is
		/// positive.
		/// </summary>
		private int m_iDocId;
		private string m_sLocale ;
		private string m_sDocLocale;
		private bool m_Standalone;
		/// <summary>
		/// False until the first templateLoaded call from Flash. It gates CallFlashFunction,
		/// spawnGeneratePDF, and leaving the clipboard chain on close.
		/// </summary>
		private bool mbFlashPlayerReady = false;
		/// <summary>
		/// Set from WM_DOCUMENTACTIVATED, where lParam 1 means active; drops are accepted and
		/// forwarded only while it is true.
		/// </summary>
		private bool mbIsDocActive = true;
		/// <summary>
		/// When false, MainDialog_FormClosing skips the dirty check and the Apply prompt.
		/// handleClose sets it from its argument; the discard, close and command-status messages
		/// clear it.
		/// </summary>
		private bool mbCheckDocOnClose = true;
		/// <summary>
		/// Read into e.Cancel by MainDialog_FormClosing and reset there, so it affects only one
		/// close attempt.
		/// </summary>
		private bool mbSaveCancelled = false;
		/// <summary>
		/// True from a saveInParent request until WM_DOCUMENTCOMMANDSTATUS arrives. While it is
		/// set, a close is deferred, and WM_DOCUMENTSAVING discards without prompting.
		/// </summary>
		private bool mbParentSaveInProgress = false;
		/// <summary>
		/// Records a close that was cancelled because a parent save was in progress;
		/// WM_DOCUMENTCOMMANDSTATUS then performs that close.
		/// </summary>
		private bool mbClosePending = false;
		/// <summary>
		/// Set once CreatePreviewPDF has posted its request, so WM_INSTALLDIR starts PDF creation
		/// only if nothing started it earlier.
		/// </summary>
		private bool mbPDFPreviewCreated = false;
		/// <summary>
		/// Next window in the clipboard viewer chain. WM_DRAWCLIPBOARD and WM_CHANGECBCHAIN are
		/// passed on to it, and it is replaced when that window leaves the chain.
		/// </summary>
		private IntPtr _ClipboardViewerNext;
		/// <summary>
		/// Backing delegate for the TemplateLoad event; the constructor puts
		/// MainDialog_TemplateLoaded in it before any subscriber is added.
		/// </summary>
		private TemplateLoadHandler templateLoadHandler;
		/// <summary>
		/// Non-null only while spawnApply runs: it is set before the save starts, incremented by
		/// updateXDP, and ended and cleared by WM_DOCUMENTMERGED.
		/// </summary>
		public IProgressCallback SaveProgress = null;
		/// <summary>
		/// Checked on close: when a preview thread is still alive and this is set, it is aborted
		/// before the window waits for the thread.
		/// </summary>
		public IProgressCallback PreviewProgress = null;
		/// <summary>
		/// Cancelled on close when a preview is still running.
		/// </summary>
		public ProcessCaller CurrentProcess = null;
		/// <summary>
		/// One-shot ten-second watchdog. The resync request starts it and WM_DOCUMENTNEWDATA stops
		/// it; if neither happens in time, ParentMsgTimeout reports an error.
		/// </summary>
		private System.Timers.Timer ParentMsgTimer;

		/// <summary>
		/// Null until Locale finds a culture; a null culture makes ResourceManager look strings up
		/// in the thread's current UI culture.
		/// </summary>
		private System.Globalization.CultureInfo	m_Culture		= null;
		private ResourceManager						Resources		= new ResourceManager("Adobe.Flash.Container.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());

		//Designer Components
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.OpenFileDialog m_FileOpen;
		private System.Windows.Forms.Panel flashPanel;
		public AxShockwaveFlashObjects.AxShockwaveFlash flashPlayer;
		private System.Windows.Forms.HelpProvider			m_HelpProvider;
		/// <summary>
		/// Most recent preview thread. Unlike the other launcher threads it is a foreground thread,
		/// and close waits for it.
		/// </summary>
		private Thread m_tPreviewThread = null;
		/// <summary>
		/// Reset before each preview thread starts and handed to its launcher; close waits on it in
		/// 100 ms slices.
		/// </summary>
		private System.Threading.ManualResetEvent m_EventThreadStopped;

		//Main Delegates
		public ShowFileDialog showFileDialogDelegate		= null;
		/// <summary>
		/// Each of these public delegates is bound in the constructor to a method of this window,
		/// so other code can reach those methods through a delegate instead of a direct call.
		/// </summary>
		public CloseForm closeFormDelegate					= null;
		public UpdateCursor updateCursorDelegate			= null;
		public ApplyChanges applyDelegate					= null;
		public SaveCSSFile saveCSSDelegate					= null;
		public GeneratePreview generatePreviewDelegate		= null;
#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Custom synchronized accessors combine subscribers into templateLoadHandler, which
		/// already holds the handler installed by the constructor.
		/// </summary>
		public event TemplateLoadHandler TemplateLoad
		{
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            add
			{
				templateLoadHandler = (TemplateLoadHandler)Delegate.Combine(templateLoadHandler, value);
			}
            [System.Runtime.CompilerServices.MethodImpl( System.Runtime.CompilerServices.MethodImplOptions.Synchronized )]
            remove
			{
				templateLoadHandler = (TemplateLoadHandler)Delegate.Remove(templateLoadHandler, value);
			}
		}
		/// <summary>
		/// Raised when Flash calls templateLoaded; it calls every combined handler directly, with
		/// this window as sender.
		/// </summary>
		protected virtual void OnTemplateLoad(EventArgs e)
		{
			templateLoadHandler(this, e);
		}

		//CODEGEN BEGIN--------------------------------------------------------
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainDialog));
			this.m_FileOpen = new System.Windows.Forms.OpenFileDialog();
			this.m_HelpProvider = new System.Windows.Forms.HelpProvider();
			this.flashPlayer = new AxShockwaveFlashObjects.AxShockwaveFlash();
			this.flashPanel = new System.Windows.Forms.Panel();
			((System.ComponentModel.ISupportInitialize)(this.flashPlayer)).BeginInit();
			this.flashPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// m_FileOpen
			// 
			resources.ApplyResources(this.m_FileOpen, "m_FileOpen");
			// 
			// m_HelpProvider
			// 
			this.m_HelpProvider.HelpNamespace = null;
			// 
			// flashPlayer
			// 
			this.flashPlayer.AccessibleDescription = null;
			this.flashPlayer.AccessibleName = null;
			resources.ApplyResources(this.flashPlayer, "flashPlayer");
			this.flashPlayer.Font = null;
			this.flashPlayer.Name = "flashPlayer";
			this.flashPlayer.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("flashPlayer.OcxState")));
			this.flashPlayer.FlashCall += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FlashCallEventHandler(this.onFunctionCallFromFlash);
			// 
			// flashPanel
			// 
			this.flashPanel.AccessibleDescription = null;
			this.flashPanel.AccessibleName = null;
			resources.ApplyResources(this.flashPanel, "flashPanel");
			this.flashPanel.BackgroundImage = null;
			this.flashPanel.Controls.Add(this.flashPlayer);
			this.flashPanel.Font = null;
			this.flashPanel.Name = "flashPanel";
			// 
			// MainDialog
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			this.AllowDrop = true;
			resources.ApplyResources(this, "$this");
			this.BackgroundImage = null;
			this.Controls.Add(this.flashPanel);
			this.Font = null;
			this.Name = "MainDialog";
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.MainDialog_HelpRequested);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.handleDragEnter);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.MainDialog_FormClosing);
			this.Closed += new System.EventHandler(this.MainDialog_FormClosed);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.handleDragDrop);
			((System.ComponentModel.ISupportInitialize)(this.flashPlayer)).EndInit();
			this.flashPanel.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		// ___________________________________________
		// String resource accessor functions
		//
		// Get a string, don't substitute params 
		public string GetResourceString(string key)
		{
			// Looks the key up in m_Culture. Any exception is logged and turns into an empty
			// string, so callers get "" rather than an exception.
			try 
			{				
				return Resources.GetString(key, m_Culture);
			}
			catch (Exception e) 
			{
				GuideTool.writeDebug("Error: GetResourceString");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
			}

			return "";
		}

		// String, do param substitution
		public string GetResourceString(string key, params object[] objects)
		{
			// Formats the looked-up text with the given values; for example, a resource "{0}
			// files" with 3 yields "3 files".
			string prototype = GetResourceString(key);
			return string.Format(prototype, objects);
		}
		//CODEGEN END
		//--------------------------------------------------------------------
		public MainDialog()
		{
			// These fields are set before InitializeComponent so handlers attached there never see
			// unset values.
			this.ParentHwnd = 0;
			this.PluginID = 0;
			RepositoryId = -1;
            SavePacketOnly = false;
            WriteXliffPacket = false;
            DebugMode = false;

			//Initialize Components
			InitializeComponent();

			// No parent document yet; PostToParent therefore sends lParam zero until DocumentID
			// becomes positive.
			m_iDocId = -1;
            m_sLocale = "en_US";

			//Initialize Delegates
			showFileDialogDelegate = new ShowFileDialog(this.spawnShowFileDialog);
			closeFormDelegate = new CloseForm(this.Close);
			updateCursorDelegate = new UpdateCursor(this.setCursor);
			applyDelegate = new ApplyChanges(this.spawnApply);
			saveCSSDelegate = new SaveCSSFile(this.saveCSS);
			generatePreviewDelegate = new GeneratePreview(this.spawnGeneratePreview);
			// Assigned directly rather than through TemplateLoad, which makes this handler the
			// first one called.
			templateLoadHandler = new TemplateLoadHandler(this.MainDialog_TemplateLoaded);

			//Stop Thread Event
			m_EventThreadStopped = new System.Threading.ManualResetEvent(false);

			//Setup the GuideManager
			gm = GuideManager.Instance;
			// Registers this window with the shared GuideManager, whose PathList is adopted just
			// below.
			gm.MainApp = this;

			//Setup the PathList
			this.PathList = gm.PathList;

			//Setup Default UI
            this.ShowInTaskbar = true;
			// Runs after InitializeComponent. The Locale setter picks m_Culture and then re-runs
			// the SourcePath setter, so the title is built from BaseTitle in the chosen culture.
			this.Locale = "en_US";

			//Get Designer install path for getting thumbnails of default widgets
			FileInfo fi = null;
            DebugMode = GuideTool.isDebug();
			// The assembly location goes through GetLongPathName into a 255-character buffer, so
			// ExeDir holds the long form of the directory. ExeDir anchors relative source paths,
			// thumbnails and GAClientRuntime.swc.
			string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
			System.Text.StringBuilder buffer = new System.Text.StringBuilder(255);
			Win32.GetLongPathName(path, buffer, buffer.Capacity);
			fi = new FileInfo(buffer.ToString());
			this.PathList.ExeDir = fi.DirectoryName;

			//Setup the parent message timer
			ParentMsgTimer = new System.Timers.Timer();
			// Elapsed runs on this window's thread, which owns the timeout's message box.
			ParentMsgTimer.SynchronizingObject = this;
			ParentMsgTimer.Elapsed += new ElapsedEventHandler(ParentMsgTimeout);
			// 10,000 ms, and with AutoReset false the timer fires at most once per Start.
			ParentMsgTimer.Interval = 10000D;
			ParentMsgTimer.AutoReset = false;			
		}

        public XmlDocument XdpDoc
        {
            get { return m_XdpDoc; }
        }
		public CultureInfo Culture
		{
			get { return m_Culture; }
		}
		/// <summary>
		/// The set order matters. SourcePath sets the title and SourceDir, SavePath follows, and
		/// only a non-empty path is loaded. An empty path leaves m_XdpDoc as it was. A relative
		/// path such as "a.xdp" resolves against the working directory, because the SourcePath
		/// setter then sees XdpPath's own directory.
		/// </summary>
		public string XdpPath
		{
			get { return m_XDPPath; }
			set
			{
				m_XDPPath = value;
				this.SourcePath = m_XDPPath;
				this.PathList.SavePath = m_XDPPath;
				if (m_XDPPath.Length > 0) m_XdpDoc = this.loadXDP(m_XDPPath);
			}
		}
        /// <summary>
        /// The title is reset to BaseTitle on every set. An empty value falls back to the
        /// repository atom when RepositoryId is above -1. A relative name is resolved against
        /// XdpPath's directory, or ExeDir when there is none. For example, with XdpPath
        /// C:\forms\a.xdp, "b.pdf" becomes C:\forms\b.pdf and the title ends with " - [b.pdf]". If
        /// the value is still empty, m_SourcePath keeps its old value.
        /// </summary>
        public string SourcePath
        {
			get { return m_SourcePath; }
			set
			{
				this.Text = GetResourceString("BaseTitle");
				if ((value == null) || (value.Length == 0)) {
					if (this.RepositoryId > -1) value = Win32.GetFileFromAtom(RepositoryId);
				}
				if ((value != null) && (value.Length > 0)) {
					FileInfo fi = null;
					if (!Path.IsPathRooted(value)) {
						if ((this.XdpPath != null) && (this.XdpPath.Length > 0)) {
							FileInfo xdp = new FileInfo(this.XdpPath);
							fi = new FileInfo(xdp.DirectoryName + Path.DirectorySeparatorChar + value);
						}
						else {
							fi = new FileInfo(this.PathList.ExeDir + Path.DirectorySeparatorChar + value);
						}
						value = fi.FullName;
					} else {
						fi = new FileInfo(value);
					}
					this.m_SourcePath = value;
					GuideTool.writeDebug("Source path: " + this.m_SourcePath);

					this.Text += " - [" + fi.Name + "]";
					this.PathList.SourceDir = fi.DirectoryName;
					this.PathList.SourceName = fi.Name;
				}
			}
        }
		/// <summary>
		/// A positive id is treated as a global atom naming the document file, and that file
		/// becomes SourcePath. A failed lookup is logged, and SourcePath keeps its previous value.
		/// </summary>
		public int DocumentID
		{
			get { return m_iDocId; }
			set 
			{
				m_iDocId = value;
                if (m_iDocId > 0)
                {
                    try
                    {
                        this.SourcePath = Win32.GetFileFromAtom(m_iDocId);
                    }
                    catch (Exception e)
                    {
                        GuideTool.writeDebug("Error: DocumentID");
                        GuideTool.writeDebug(e.Message);
                        GuideTool.writeDebug(e.ToString());
                    }
                }
			}
		}
		/// <summary>
		/// The value is mapped through LocaleMap, and its culture becomes m_Culture. If no culture
		/// is found, the setter runs once more with "en_US"; the value check stops a second retry.
		/// Re-assigning SourcePath at the end rebuilds the localized title.
		/// </summary>
		public string Locale
		{
			get { return m_sLocale; }
			set 
			{
				m_sLocale = Utils.LocaleMap.getLocale(value);
				m_Culture = Utils.LocaleMap.getCulture(m_sLocale);
				if (m_Culture == null) {
					if (value != "en_US") this.Locale = "en_US";
				}
				else GuideTool.writeDebug("UI Locale is: " + this.m_Culture.ToString());

				this.SourcePath = this.SourcePath;
			}
		}
		/// <summary>
		/// Computed lazily and cached. A null value means it is read again from the locale
		/// attribute of the first subform under template, matched by local-name so namespace
		/// prefixes do not matter. It defaults to en_US when there is no subform or no document,
		/// because that exception is swallowed. loadXDP sets it back to null so each newly loaded
		/// file is read again.
		/// </summary>
		public string DocLocale
		{
			get {
				if (m_sDocLocale == null) {
					this.m_sDocLocale = "en_US";
					try {
						XmlElement subform = (XmlElement)this.XdpDoc.DocumentElement.SelectSingleNode("//*[local-name()='template']/*[local-name()='subform']");
						if (subform != null) {
							this.m_sDocLocale = subform.GetAttribute("locale");
							this.m_sDocLocale = Utils.LocaleMap.getLocale(this.m_sDocLocale);
						}
					}
					catch {}
					GuideTool.writeDebug("Form Locale is: " + this.m_sDocLocale);
				}
				return m_sDocLocale;
			}
			set
			{
				m_sDocLocale = value;
			}
		}
		/// <summary>
		/// When true, PostToParent posts nothing and reports success, saveInParent is ignored, and
		/// runtimeMode answers "standalone".
		/// </summary>
		public bool StandAlone
		{
			get { return m_Standalone; }
			set 
			{ 
				m_Standalone = value;
			}
		}

		//--------------------------------------------------------------------
        // Function Call Handler
        //--------------------------------------------------------------------
        private void onFunctionCallFromFlash(object sender, _IShockwaveFlashEvents_FlashCallEvent evt)
        {
            // The request is the XML invocation from the Flash player; FlashUtils extracts the
            // method name and the argument list from it.
            string request = evt.request;
            string actionScriptMethodName = FlashUtils.getMethodName(request);
            ArrayList arguments = FlashUtils.getArguments(request);
            XmlElement response = null;

            // Builds a comma list of the non-null arguments for the log. For example, ("a.css", 3)
            // logs "getFileContents(a.css,3)".
            if (GuideTool.isDebug())
            {
                string args = "";
                foreach (object o in arguments)
                {
                    if (o != null)
                    {
                        try { args += o.ToString() + ","; }
                        catch { args += "null" + ","; }
                    }
                }
                args = args.TrimEnd(new char[] { ',' });
                GuideTool.writeDebug("Flash Function Call Received: " + actionScriptMethodName + "(" + args + ")");
            }

			// A case either answers synchronously through SetReturnValue or starts a launcher
			// thread and answers with the launcher's callback name. An unknown method name falls
			// to default and sets no return value.
			switch (actionScriptMethodName) {
                case "createPreview":
                    handleCreatePreview(arguments);
					break;
                case "showFileDialog":
					handleShowFileDialog(arguments);
					break;
				case "getPreviewPath":
					handleGetPreviewPath();
					break;
				case "getPreviewFileContents":
					handleGetPreviewFileContents(arguments);
					break;
				case "getFileContents":
					handleGetFileContents(arguments, false);
					break;
				case "getFileContentsAsync":
					handleGetFileContents(arguments, true);
					break;
                case "getFilePath":
					handleGetFilePath(arguments);
					break;
				case "getAbsoluteFile":
					handleGetAbsoluteFile(arguments);
					break;
				case "getRelativeFile":
					handleGetRelativeFile(arguments);
					break;
                case "getComponents":
					// Without a path, the method returns before any return value is set.
					if (arguments.Count < 1) return;
					String path = (String)arguments[0];
					sendComponents( path );
					break;
                case "showHelp":
					int iTopicId = 0;
					// Topic 0 means "no specific topic", which ShowHelpTopicId maps to its default
					// help file.
					if (arguments.Count >= 1) iTopicId = Convert.ToInt32(arguments[0]);
					this.ShowHelpTopicId(iTopicId);
					flashPlayer.SetReturnValue("");
					break;
                case "showExplorer":
                    string searchPath = null;
                    if (arguments.Count >= 1) searchPath = (string)arguments[0];
					if (searchPath != null) {
						ProcessStartInfo pi = new ProcessStartInfo();
						pi.FileName = "explorer.exe";
						// Double quotes are stripped from the path and the whole path is then
						// wrapped in quotes, so explorer.exe receives it as one argument.
						pi.Arguments = "\"" + searchPath.Replace("\"", "") + "\"";
						Process.Start(pi);
					}
					flashPlayer.SetReturnValue("");
					break;
                case "resync":
                    // The watchdog starts before WM_PLUGINREQUESTDOC is posted; WM_DOCUMENTNEWDATA
                    // stops it when the parent sends fresh data.
                    ParentMsgTimer.Start();
                    PostToParent( Win32.WM_PLUGINREQUESTDOC );
					flashPlayer.SetReturnValue("");
					break;
				case "dependentFileChange":
					handleDependentFileChange(arguments);
					break;
                case "importGuide":
					handleImportGuide(arguments);
					break;
                case "addToClipboard":
                    // The argument is Base64 of UTF-8 text. It is decoded and placed on the
                    // clipboard with copy set, so it stays there after the program exits.
                    if (arguments.Count < 1) return;
					UTF8Encoding u8 = new UTF8Encoding();
					string data = u8.GetString(Convert.FromBase64String((string)arguments[0]));
					Clipboard.SetDataObject(data, true);
					break;
                case "saveInParent":
					// Only in plugin mode. Marking the save as in progress makes a close attempt
					// wait for WM_DOCUMENTCOMMANDSTATUS, and makes WM_DOCUMENTSAVING skip its
					// prompt.
					if (!this.StandAlone) {
						this.mbParentSaveInProgress = true;
						PostToParent( Win32.WM_PLUGINSAVE );
					}
					flashPlayer.SetReturnValue("");
					break;
                case "save":
					handleSave(arguments);
					break;
                case "saveCSS":
					handleSaveCSS(arguments);
					break;
                case "close":
					handleClose(arguments);
					break;
                case "setWidth":
					handleSetWidth(arguments);
					break;
                case "runtimeMode":
					string mode = "plugin";
					if (this.StandAlone) mode = "standalone";
					response = FlashUtils.createXMLResponse("string", mode);
					flashPlayer.SetReturnValue(response.OuterXml);
					break;
                case "fileExists":
					handleFileExists(arguments);
					break;
                case "isDefaultStyle":
					handleIsDefaultStyle(arguments);
					break;
                case "getStylePath":
					handleGetStylePath(arguments);
					break;
                case "getArgument":
					handleGetArgument(arguments);
					break;
                case "getResource":
					handleGetResource(arguments);
					break;
                case "topMost":
					bool onTop = false;
					// The argument must be a boolean; without it the window stops being topmost.
					if (arguments.Count >= 1) onTop = (bool)arguments[0];
					this.TopMost = onTop;
					flashPlayer.SetReturnValue("");
					break;
                case "getGUID":
					string s = System.Guid.NewGuid().ToString();
					response = FlashUtils.createXMLResponse("string", s);
					flashPlayer.SetReturnValue(response.OuterXml);
					break;
                case "getTemplate":
					sendXDP();
					break;
                case "templateLoaded":
					// Raises TemplateLoad. On its first call, MainDialog_TemplateLoaded enables
					// calls back into Flash.
					OnTemplateLoad(new EventArgs());
					break;
				default:
					break;
			}
        }

        /// <summary>
        /// Returns null before the first templateLoaded call or when the call throws; callers treat
        /// null as "no answer".
        /// </summary>
        public string CallFlashFunction(string request)
        {
            if (mbFlashPlayerReady)
            {
                try
                {
                    return flashPlayer.CallFunction(request);
                }
                catch (Exception e)
                {
                    GuideTool.writeDebug("Error: CallFlashFunction");
                    GuideTool.writeDebug(e.Message);
                    GuideTool.writeDebug(e.ToString());
                }
            }
            return null;
        }

		/// <summary>
		/// Arguments are positional and optional. For example, [2, true] gives guideIndex 2 and
		/// excludeScripting true, and the rest keep their defaults (quickPreview true). The stop
		/// event is reset before the thread starts, so the close handler's wait refers to this run.
		/// </summary>
		private void handleCreatePreview(ArrayList args)
		{
			int guideIndex = 0;
			bool excludeScripting = false;
			bool quickPreview = true;
			bool compileRequired = false;
			bool showPreview = false;
			bool pdfPreview = false;

			if (args.Count >= 1) guideIndex = Convert.ToInt32(args[0]);
			if (args.Count >= 2) excludeScripting = (bool)args[1];
			if (args.Count >= 3) quickPreview = (bool)args[2];
			if (args.Count >= 4) compileRequired = (bool)args[3];
			if (args.Count >= 5) showPreview = (bool)args[4];
			if (args.Count >= 6) pdfPreview = (bool)args[5];

			m_EventThreadStopped.Reset();
			CreatePreviewLauncher launcher = new CreatePreviewLauncher(this);
			launcher.guideIndex = guideIndex;
			launcher.excludeScripting = excludeScripting;
			launcher.quickPreview = quickPreview;
			launcher.pdfPreview = pdfPreview;
			launcher.compileRequired = compileRequired;
			launcher.showPreview = showPreview;
			launcher.callback = FlashUtils.FUNC_SHOWPREVIEWCOMPLETE;
			launcher.EventStopped = m_EventThreadStopped;
			ThreadStart job = new ThreadStart(launcher.execute);
			this.m_tPreviewThread = new Thread(job);
			this.m_tPreviewThread.Name = "Generate Preview Thread";
			this.m_tPreviewThread.Start();
			XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// The first argument, makeRelative, must be present. Without a second argument, the filter
		/// is "&lt;AllFiles&gt; (*.*)|*.*".
		/// </summary>
		private void handleShowFileDialog(ArrayList args)
		{				
			FileDialogLauncher launcher = new FileDialogLauncher(this);
			launcher.makeRelative = (bool)args[0];
			if (args.Count >= 2) 
				launcher.filter = (string)args[1];
			else
				launcher.filter = GetResourceString("AllFiles") + " (*.*)|*.*";
			launcher.callback = FlashUtils.FUNC_SHOWFILEDIALOGCOMPLETE;
			ThreadStart job = new ThreadStart(launcher.execute);
			Thread thread = new Thread(job);
			thread.IsBackground = true;
			thread.Start();
			XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Answers null when the preview directory does not exist yet.
		/// </summary>
		private void handleGetPreviewPath()
		{
			string sPath = this.PathList.PreviewDir;
			if (!Directory.Exists(sPath)) sPath = null;
			XmlElement response = FlashUtils.createXMLResponse("string", sPath);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// The argument is a path relative to PreviewDir, joined with "/". A missing or unreadable
		/// file gives an empty string.
		/// </summary>
		private void handleGetPreviewFileContents(ArrayList args)
		{
			if (args.Count >= 1) {
				String path =  (String)args[0];
				path = this.PathList.PreviewDir + "/" + path;
				string zipEntry = null;
				string defaultFile = null;
				string file = getFileAsString(path, zipEntry, defaultFile);
				if (file == null) file = "";
				XmlElement response = FlashUtils.createXMLResponse("string", file);
				flashPlayer.SetReturnValue(response.OuterXml);
			}
		}
		/// <summary>
		/// Arguments are the path, an optional entry inside a .swc archive, and an optional default
		/// file. The sync form returns the contents; the async form returns the callback name and
		/// reads on a background thread.
		/// </summary>
		private void handleGetFileContents(ArrayList args, bool async)
		{
			if (args.Count >= 1) {
				string path = (String)args[0];
				string zipEntry = null;
				string defaultFile = null;
				if (args.Count >= 2) zipEntry = (string)args[1];
				if (args.Count >= 3) defaultFile = (string)args[2];
				XmlElement response;
				if (!async) {
					string file = getFileAsString(path, zipEntry, defaultFile);
					if (file == null) file = "";
					response = FlashUtils.createXMLResponse("string", file);
				}
				else {
					GetFileContentsLauncher launcher = new GetFileContentsLauncher(this);
					launcher.fileName = path;
					launcher.zipFilePath = zipEntry;
					launcher.defaultFile = defaultFile;
					launcher.callback = FlashUtils.FUNC_GETFILECOMPLETE;
					ThreadStart job = new ThreadStart(launcher.execute);
					Thread thread = new Thread(job);
					thread.IsBackground = true;
					thread.Start();
					response = FlashUtils.createXMLResponse("string", launcher.callback);
				}
				flashPlayer.SetReturnValue(response.OuterXml);
			}
		}
		/// <summary>
		/// Answers the directory that contains the resolved file, or "" when it cannot be resolved
		/// or does not exist.
		/// </summary>
		private void handleGetFilePath(ArrayList args)
		{
			if (args.Count >= 1) {
				string refFile =  (string)args[0];
				bool ignoreSourceName = false;
				if (args.Count >= 2) ignoreSourceName = (bool)args[1];
				FileInfo filePath = PathList.GetResolvedFile(refFile, ignoreSourceName);
				XmlElement response;
				if (filePath != null && filePath.Exists) {
					response = FlashUtils.createXMLResponse("string", filePath.DirectoryName);
				} else {
					response = FlashUtils.createXMLResponse("string", "");
				}
				flashPlayer.SetReturnValue(response.OuterXml);
			}
		}
		private void handleGetAbsoluteFile(ArrayList args)
		{
			if (args.Count >= 2) {
				string baseFile = (string)args[0];
				string relative = (string)args[1];
				FileInfo fi = FileUtils.GetAbsoluteFile(baseFile, relative);
				XmlElement response = FlashUtils.createXMLResponse("string", fi.FullName);
				flashPlayer.SetReturnValue(response.OuterXml);
			}
		}
		private void handleGetRelativeFile(ArrayList args)
		{
			if (args.Count >= 2) {
				string baseFile = (string)args[0];
				string relative = (string)args[1];
				string newRelative = FileUtils.GetRelativeFileName(baseFile, relative);
				XmlElement response = FlashUtils.createXMLResponse("string", newRelative);
				flashPlayer.SetReturnValue(response.OuterXml);
			}
		}
		/// <summary>
		/// Missing arguments pass a null path or action 0. DependentFileNotify returns early when
		/// the path does not resolve.
		/// </summary>
		private void handleDependentFileChange(ArrayList args)
		{
			string path = null;
			int action = 0;			
			if (args.Count >= 1) path = Convert.ToString(args[0]);
			if (args.Count >= 2) action = Convert.ToInt32(args[1]);

			this.DependentFileNotify( path, action );
			this.flashPlayer.SetReturnValue("");
		}
		private void handleImportGuide(ArrayList args)
		{
			ImportGuideLauncher launcher = new ImportGuideLauncher(this);
			if (args.Count >= 1) launcher.fileName = (string)args[0];
			launcher.callback = FlashUtils.FUNC_IMPORTGUIDECOMPLETE;
			ThreadStart job = new ThreadStart(launcher.execute);
			Thread thread = new Thread(job);
			thread.IsBackground = true;
			thread.Start();
			XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Takes no arguments; the save runs on a background launcher thread.
		/// </summary>
		private void handleSave(ArrayList args)
		{			
			SaveXDPLauncher launcher = new SaveXDPLauncher(this);
			launcher.callback = FlashUtils.FUNC_SAVEXDPCOMPLETE;
			ThreadStart job = new ThreadStart(launcher.execute);
			Thread thread = new Thread(job);
			thread.IsBackground = true;
			thread.Start();
			XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Needs all three arguments (showDialog, filter, copyFrom); otherwise it answers with an
		/// empty value.
		/// </summary>
		private void handleSaveCSS(ArrayList args)
		{
			if (args.Count >= 3) {
				SaveCSSLauncher launcher = new SaveCSSLauncher(this);
				launcher.saveAs = null;
				launcher.showDialog = (bool)args[0];
				launcher.filter = (string)args[1];
				launcher.copyFrom = (string)args[2];
				launcher.callback = FlashUtils.FUNC_SAVECSSCOMPLETE;
				ThreadStart job = new ThreadStart(launcher.execute);
				Thread thread = new Thread(job);
				thread.IsBackground = true;
				thread.Start();
				XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
				flashPlayer.SetReturnValue(response.OuterXml);
			}
			else {
				flashPlayer.SetReturnValue("");
			}
		}
		/// <summary>
		/// The flag is set before the launcher runs, so the FormClosing it triggers already knows
		/// whether to check for unsaved guides.
		/// </summary>
		private void handleClose(ArrayList args)
		{
			this.mbCheckDocOnClose = true;
			if (args.Count >= 1) this.mbCheckDocOnClose = (bool)args[0];
			CloseAppLauncher launcher = new CloseAppLauncher(this);
			launcher.callback = FlashUtils.FUNC_CLOSECOMPLETE;
			ThreadStart job = new ThreadStart(launcher.execute);
			Thread thread = new Thread(job);
			thread.IsBackground = true;
			thread.Start();
			XmlElement response = FlashUtils.createXMLResponse("string", launcher.callback);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Clamps the width. A missing or zero value gives 524, and a negative value or one above
		/// 1024 gives 1024. For example, 2000 becomes 1024 and 800 stays 800; values from 1 to 523
		/// are kept as given.
		/// </summary>
		private void handleSetWidth(ArrayList args)
		{
			int newWidth = 0;
			if (args.Count >= 1) newWidth = Convert.ToInt32(args[0]);
			if (newWidth < 0 || newWidth > MainDialog.WIDTH_MAX) newWidth = MainDialog.WIDTH_MAX;
			if (newWidth == 0) newWidth = MainDialog.WIDTH_MIN;
			this.Width = newWidth;
		}
		/// <summary>
		/// A relative path is checked against SourceDir. The answer uses "true" or "false" as the
		/// response type, with no value.
		/// </summary>
		private void handleFileExists(ArrayList args)
		{
			string path = null;
			if (args.Count >= 1) path = Convert.ToString(args[0]);

			FileInfo fi = new FileInfo(path);
			if (!Path.IsPathRooted(path)) {
				fi = new FileInfo(this.PathList.SourceDir + Path.DirectorySeparatorChar + path);
			}
			bool exists = fi.Exists;
			XmlElement response = FlashUtils.createXMLResponse(Convert.ToString(exists).ToLower(), null);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// True when GuideManager finds a default theme file for the path.
		/// </summary>
		private void handleIsDefaultStyle(ArrayList args)
		{
			string path = null;
			if (args.Count >= 1) path = Convert.ToString(args[0]);

			bool bReturn = gm.getDefaultThemeFile(path) != null;
			XmlElement response = FlashUtils.createXMLResponse(Convert.ToString(bReturn).ToLower(), null);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Answers the style attribute of the guide at the given index in m_XdpDoc's guide list, or
		/// null without an index.
		/// </summary>
		private void handleGetStylePath(ArrayList args)
		{
			int iGuideIdx = 0;
			string sReturn = null;

			if (args.Count >= 1) {
				iGuideIdx = Convert.ToInt32(args[0]);
				XmlNodeList guidelist = Utils.GuideUtils.GetGuideList(this.m_XdpDoc);
				XmlElement guideRef = (XmlElement)guidelist.Item(iGuideIdx);
				sReturn = guideRef.GetAttribute("style");
			}
			XmlElement response = FlashUtils.createXMLResponse("string", sReturn);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Looks the name up in the command-line Arguments; it answers null when no name is given.
		/// </summary>
		private void handleGetArgument(ArrayList args)
		{
			string name = null;
			string value = null;

			if (args.Count >= 1) {
				name = Convert.ToString(args[0]);
				value = ArgList[name];
			}
			XmlElement response = FlashUtils.createXMLResponse("string", value);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		private void handleGetResource(ArrayList args)
		{
			string resName = null;
			string resValue = null;

			if (args.Count >= 1) {
				resName = Convert.ToString(args[0]);
				resValue = this.GetResourceString(resName);
			}
			XmlElement response = FlashUtils.createXMLResponse("string", resValue);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// Falls back to "&lt;xdp/&gt;" when no document is loaded or serializing fails.
		/// UnzipGuidePacket runs on the guides element before the root element is serialized.
		/// </summary>
		private void sendXDP()
		{
			string strXDP = "<xdp/>";
			if (m_XdpDoc != null) {
				try {
					XmlElement guideElement = Utils.GuideUtils.GetGuidesElement(m_XdpDoc);
					if (guideElement != null) Utils.GuideUtils.UnzipGuidePacket(guideElement);
					
					XmlElement doc = m_XdpDoc.DocumentElement;
					if (doc != null) strXDP = doc.OuterXml;
				}
				catch (Exception e) {
					MessageBox.Show(this, e.ToString(), GetResourceString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					GuideTool.writeDebug("Error: sendXDP");
					GuideTool.writeDebug(e.Message);
					GuideTool.writeDebug(e.ToString());
				}
			}
			XmlElement response = FlashUtils.createXMLResponse("string", strXDP);
			flashPlayer.SetReturnValue(response.OuterXml);
		}
		/// <summary>
		/// .css and .swc paths, compared case-insensitively, go through validateThemePath with
		/// defaultFile; other paths are resolved by PathList. For a .swc, the zipEntry's text is
		/// returned, TempDir is deleted and recreated, the whole archive is extracted there, and
		/// the archive itself is copied in with normal attributes. An empty path or a missing file
		/// gives "".
		/// </summary>
		public string getFileAsString(string path, string zipEntry, string defaultFile)
		{        
			string file = "";
			if (path != null && path.Length > 0) {
				FileInfo fi = new FileInfo(path);
				if (fi.Extension.ToLower().Equals(".css") || fi.Extension.ToLower().Equals(".swc")) {
					path = gm.validateThemePath(path, defaultFile);
					if (path != null) fi = new FileInfo(path);
					else fi = null;
				}
				else {
					fi = this.PathList.GetResolvedFile(path);
				}
				if (fi != null && fi.Exists) {
					path = fi.FullName;
					if (fi.Extension.ToLower().Equals(".swc")) {						
						file = FileUtils.GetZippedFileContents(path, zipEntry);
						if (Directory.Exists(this.PathList.TempDir))
							Directory.Delete(this.PathList.TempDir, true);						
						Directory.CreateDirectory(this.PathList.TempDir);
						FileUtils.UnzipAll(path, this.PathList.TempDir);
						FileInfo to = new FileInfo(this.PathList.TempDir + Path.DirectorySeparatorChar + fi.Name);
						File.Copy(fi.FullName, to.FullName, true);
						to.Refresh();
						to.Attributes = FileAttributes.Normal;
					}
					else {
						file = FileUtils.GetFileContents(path);
					}
				}
			}
			return file;
		}
		/// <summary>
		/// Reads catalog.xml from the resolved archive and returns its root element as a string. If
		/// the entry or the XML is bad, nothing is returned to Flash.
		/// </summary>
		private void sendComponents(string path)
		{			
			if (path == null || path.Length == 0) return;
			FileInfo fi = this.PathList.GetResolvedFile(path);
			path = fi.FullName;      

			string xml = FileUtils.GetZippedFileContents(path, "catalog.xml");
			if (xml == null) {
				Console.WriteLine("Error obtaining zip stream. " + path + ":catalog.xml");
				return;
			}
			try {				
				XmlDocument doc = new XmlDocument();
				// With no XmlResolver, the loaded XML's external references are not fetched.
				doc.XmlResolver = null;
				doc.PreserveWhitespace = false;
				doc.LoadXml(xml);
				doc.Normalize();

				XmlElement x = doc.DocumentElement;
				XmlElement response = FlashUtils.createXMLResponse("string", x.OuterXml);
				flashPlayer.SetReturnValue(response.OuterXml);
			}
			catch (Exception e) {
				GuideTool.writeDebug("Error: sendComponents");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
			}
		}
		/// <summary>
		/// Asks Flash for its guides with the argument "true". The reply is
		/// "&lt;string&gt;…&lt;/string&gt;" around Base64-encoded UTF-8 XML, so the tags are
		/// stripped and the text is decoded before parsing. It returns null when Flash does not
		/// answer; on a failure it shows an error box and returns null.
		/// </summary>
		private System.Xml.XmlDocument getGuideXMLFromFlash()
		{            
			try
			{                
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_GETXDP, new string[] { "true" }, null);
                string strReply = this.CallFlashFunction(request.OuterXml);
				if( strReply == null) return null;

				string strResponse = strReply.Replace("<string>", "");
				strResponse = strResponse.Replace("</string>", "");
				UTF8Encoding u8 = new UTF8Encoding();
				strResponse = u8.GetString(Convert.FromBase64String(strResponse));

				XmlDocument reqDoc = new XmlDocument();
				reqDoc.XmlResolver = null;
				reqDoc.PreserveWhitespace = false;
				reqDoc.LoadXml(strResponse);
				reqDoc.Normalize();
				return reqDoc;
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(this, e.ToString(), GetResourceString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);				
				GuideTool.writeDebug("Error: getGuideXMLFromFlash");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
			}
			return null;
		}
		/// <summary>
		/// Replaces the guides element of doc with Flash's current guides, or appends them to the
		/// root element when doc has none. SaveProgress moves one step even when Flash gives no
		/// answer.
		/// </summary>
		public void updateXDP(System.Xml.XmlDocument doc)
		{			
			if (doc != null)
			{
				try
				{					
					XmlDocument reqDoc = this.getGuideXMLFromFlash();
					if (this.SaveProgress != null) this.SaveProgress.Increment(1);
					if (reqDoc == null) return;

					XmlNode guideAppend = Utils.GuideUtils.GetGuidesElement(doc);
					XmlNode nodeToAppend = doc.ImportNode(reqDoc.DocumentElement, true);
					if (guideAppend != null)
						guideAppend.ParentNode.ReplaceChild(nodeToAppend, guideAppend);
					else
						doc.DocumentElement.AppendChild(nodeToAppend);
				}
				catch (Exception e)
				{
					System.Windows.Forms.MessageBox.Show(this, e.ToString(), GetResourceString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					GuideTool.writeDebug("Error: updateXDP");
					GuideTool.writeDebug(e.Message);
					GuideTool.writeDebug(e.ToString());
				}
			}
		}
		/// <summary>
		/// Clears DocLocale first, so the cached locale never outlives the document. It returns
		/// null for an empty or missing path, a parse failure, or a root element whose local name
		/// is not "xdp" in any case. The reader drops whitespace nodes and is closed in finally.
		/// </summary>
		private XmlDocument loadXDP(string path)
		{
			this.DocLocale = null;
			if (path == null || path.Length == 0) return null;
			if (!System.IO.File.Exists(path)) return null;
			XmlTextReader xdpreader = null;
			try
			{
				xdpreader = new XmlTextReader(path);
				xdpreader.XmlResolver = null;
				xdpreader.WhitespaceHandling = WhitespaceHandling.None;
				
				XmlDocument xdpfile = new XmlDocument();
				xdpfile.PreserveWhitespace = true;
				xdpfile.Load(xdpreader);
				xdpfile.Normalize();

				if ( !xdpfile.DocumentElement.LocalName.ToLower().Equals("xdp") ) xdpfile = null;

				if (xdpfile != null) return xdpfile;
			}
			catch (Exception e)
			{
				GuideTool.writeDebug("Error: loadXDP");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
			}
			finally
			{
				if (xdpreader != null) xdpreader.Close();
			}
			return null;
		}
        /// <summary>
        /// Dirty means the stored guides and Flash's guides differ, or only one side has guides. If
        /// the guides match, the stylesheet state is asked from Flash. For example, no guides on
        /// either side gives false here and leaves the answer to isCSSDirty.
        /// </summary>
        private bool isGuideDirty()
        {			
			XmlElement guideList = Utils.GuideUtils.GetGuidesElement(m_XdpDoc);
			XmlElement reqList = null;
			XmlDocument reqDoc = this.getGuideXMLFromFlash();
			if (reqDoc != null) reqList = reqDoc.DocumentElement;
            
			bool result = false;
			if (guideList != null && reqList != null)
            {
			    XmlDiff xmldiff = new XmlDiff();
                result = !xmldiff.Compare(guideList, reqList);
            }
        //  guides present on one side only count as a change; empty vs. empty does not
            if (!result) result = (guideList == null && reqList != null) || (guideList != null && reqList == null);

			//Need to check if CSS has been changed etc. even if guides haven't been. So let flash handle that
			//logic update the result accordingly
			if (!result) result = isCSSDirty();

            return result;
        }
		/// <summary>
		/// Any reply containing "true", in any case, counts as dirty; a null reply counts as clean.
		/// </summary>
		public bool isCSSDirty()
		{
			XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_ISCSSDIRTY, null, null);
			String response = this.CallFlashFunction(request.OuterXml);
			return (response != null) && (response.ToLower().IndexOf("true") >= 0);
		}
		/// <summary>
		/// FileName is cleared before the dialog is shown, so a cancelled dialog returns an empty
		/// string.
		/// </summary>
		public string pickSWFFile()
		{			
			m_FileOpen.Title = GetResourceString("ChooseFlashApp");
			m_FileOpen.Filter = GetResourceString("FlashApp") + " (*.swf)|*.swf";
			m_FileOpen.FileName = "";
			m_FileOpen.ShowDialog(this);
			return m_FileOpen.FileName;
		}
		public string pickXDPFile()
		{			
			m_FileOpen.Title = GetResourceString("ChooseXDP");
			m_FileOpen.Filter = GetResourceString("XDP") + " (*.xdp)|*.xdp";
			m_FileOpen.FileName = "";
			m_FileOpen.ShowDialog(this);
			return m_FileOpen.FileName;
		}

		//--------------------------------------------------------------------
        // MainDialog Event Handlers
        //--------------------------------------------------------------------
		private void MainDialog_TemplateLoaded(object sender, EventArgs e)
		{
			// Runs only on the first template load. It enables Flash calls, marks the document
			// active, joins the clipboard chain, and posts WM_PLUGINSTARTUP with this window's
			// handle. The "clean" argument also empties the preview directory.
			if (!this.mbFlashPlayerReady) {
				this.mbFlashPlayerReady = true;
				this.mbIsDocActive = true;
				this.RegisterClipboardViewer();
				this.PostToParent( Win32.WM_PLUGINSTARTUP, this.Handle );

				if (ArgList["clean"] != null) this.PathList.deletePreviewDir(true);
			}

			//Make sure thumbnails for default widgets exist
			FileInfo fiSwc = FileUtils.GetAbsoluteFile(this.PathList.ExeDir, "GAClientRuntime.swc");
			// Runs on every template load: thumbnails are extracted from the bundled
			// GAClientRuntime.swc and from every dependent file before the PDF preview is
			// requested.
			this.PathList.ExtractThumbnails(fiSwc);
			XmlNodeList deps = gm.GetDependentFiles();
			if (deps != null) {
				for (int i=0; i<deps.Count; i++) {
					fiSwc = this.PathList.GetResolvedFile(deps.Item(i).InnerText);
					this.PathList.ExtractThumbnails(fiSwc);
				}
			}
			this.spawnGeneratePDF();
		}
		private void CreatePreviewPDF()
		{
			// Runs on a background thread from spawnGeneratePDF. Any old tmpPreview.pdf is
			// deleted, and the target path is passed to the parent as a global atom in lParam.
			FileInfo fi = new FileInfo(this.PathList.PreviewDir + Path.DirectorySeparatorChar + "tmpPreview.pdf");
			if (fi.Exists) fi.Delete();

			ushort atom = Win32.GlobalAddAtom(fi.FullName);	
			this.PostToParent( Win32.WM_PLUGINSAVEASPREVIEW, new IntPtr( atom ) );
			this.mbPDFPreviewCreated = true;
			GuideTool.writeDebug("Preview PDF Creation Started: " + fi.FullName);
		}
		private void MainDialog_FormClosed(object sender, EventArgs e)
		{
			// The wait cursor and DoEvents show the busy state before the cleanup below blocks.
			this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
			Application.DoEvents();

			//Clean out the temporary theme files in the swf\thumbnails dir
			DirectoryInfo di = new DirectoryInfo(this.PathList.ExeDir + "\\swf\\thumbnails");
			// Deletes every thumbnail whose name does not start with "ga.wrappers.Default". For
			// example, "ga.wrappers.Default.png" is kept and "theme1.png" is removed.
			foreach (FileInfo fi in di.GetFiles() ) if (fi.Name.IndexOf("ga.wrappers.Default") != 0) fi.Delete();

			// A running preview is stopped in steps: Flash is told, the external process is
			// cancelled, the progress is aborted, and then the thread is awaited in 100 ms slices
			// with messages pumped between waits.
			if (m_tPreviewThread != null && this.m_tPreviewThread.IsAlive && PreviewProgress != null) {
				this.Cursor = System.Windows.Forms.Cursors.WaitCursor;
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_EXTERNALPROCESS, null, null);
				this.CallFlashFunction(request.OuterXml);
				if (this.CurrentProcess != null) this.CurrentProcess.Cancel();
				this.PreviewProgress.Abort();
				while (m_tPreviewThread.IsAlive) {
					if (ManualResetEvent.WaitAll(new ManualResetEvent[] { this.m_EventThreadStopped }, 100, true)) break;
					Application.DoEvents();
				}
			}

			//Only delete the preview dir if not in DebugMode
			if ((PathList != null) && !GuideTool.isDebug()) PathList.deletePreviewDir(false);
			// The first templateLoaded joined the clipboard viewer chain; the window leaves it here.
			if (this.mbFlashPlayerReady) Win32.ChangeClipboardChain(this.Handle, this._ClipboardViewerNext);
			if (!this.StandAlone) {
				GuideTool.writeDebug("Sending WM_PLUGINSHUTDOWN message");
				this.PostToParent( Win32.WM_PLUGINSHUTDOWN );
			}
		}
		/// <summary>
		/// With the dirty check on and unsaved guides, the user chooses. Yes cancels this close and
		/// asks Flash to save the guides, Cancel cancels, and No closes. Without the check, the
		/// close is cancelled while a parent save runs, and mbClosePending lets
		/// WM_DOCUMENTCOMMANDSTATUS finish it. Every cancelled close is reported to Flash.
		/// </summary>
		private void MainDialog_FormClosing(object sender, CancelEventArgs e)
		{
			e.Cancel = false;
			if (this.mbCheckDocOnClose && isGuideDirty()) {
				this.mbSaveCancelled = false;
				DialogResult response = MessageBox.Show(this, GetResourceString("ApplyChanges"), GetResourceString("BaseTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (response == DialogResult.Yes) {
					e.Cancel = true;
					XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_SAVEGUIDES, null, null);
					this.CallFlashFunction(request.OuterXml);
				}
				else if (response == DialogResult.Cancel) {
					e.Cancel = true;
				}
			}
			else {
				e.Cancel = this.mbSaveCancelled || this.mbParentSaveInProgress;
				this.mbSaveCancelled = false;
				this.mbClosePending = this.mbParentSaveInProgress;
			}
			if (e.Cancel) {
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_CLOSECOMPLETE, null, null);
				this.CallFlashFunction(request.OuterXml);
			}
		}
		/// <summary>
		/// Flash answers "&lt;number&gt;n&lt;/number&gt;". A missing answer leaves the request
		/// unhandled, and an unparsable id becomes 0, the default topic.
		/// </summary>
		private void MainDialog_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs hlpevent)
		{
			XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_GETHELPID, null, null);
			string strReply = this.CallFlashFunction(request.OuterXml);
			if( strReply == null) return;

			string strTopicId = strReply.Replace("<number>", "");
			strTopicId = strTopicId.Replace("</number>", "");
			int topicId = 0;
			try {
				topicId = Convert.ToInt32(strTopicId);
			}
			catch (Exception e) {
				topicId = 0;
				GuideTool.writeDebug(e.Message);
			}			
			this.ShowHelpTopicId(topicId);
			hlpevent.Handled = true;						
		}
		/// <summary>
		/// Does nothing until WM_INSTALLDIR sets a help file. Topic 0 opens HelpMap's file for 1.
		/// Other ids are tried as a context id, and HelpMap's file for that id is used if that
		/// throws.
		/// </summary>
		private void ShowHelpTopicId(int TopicId)
		{
			const int HH_HELP_CONTEXT = 0x000F;
			if (string.IsNullOrEmpty(m_HelpProvider.HelpNamespace)) return;
			if (TopicId == 0) {
				Help.ShowHelp(this, m_HelpProvider.HelpNamespace, HelpNavigator.Topic, HelpMap.getHelpFile(1));
				return;
			}
			try {
				Help.ShowHelp(this, m_HelpProvider.HelpNamespace, (HelpNavigator)HH_HELP_CONTEXT, TopicId );
			}
			catch {
				Help.ShowHelp(this, m_HelpProvider.HelpNamespace, HelpNavigator.Topic, HelpMap.getHelpFile(TopicId));
			}
		}

		//--------------------------------------------------------------------
        // Function Handlers
        //--------------------------------------------------------------------
		private void setCursor(Cursor c)
		{
			this.Cursor = c;
		}
		private string saveCSS(string saveAs, string filter, string copyFrom, bool showDialog)
		{
			return gm.saveCSS(saveAs, filter, copyFrom, showDialog);
		}
		private void spawnGeneratePDF()
		{
			// Needs both DesignerDir, from WM_INSTALLDIR, and the first template load. Both of
			// those events call it, so whichever arrives second starts the PDF.
			if (this.PathList.DesignerDir != null && this.mbFlashPlayerReady) {
				ThreadStart job = new ThreadStart(this.CreatePreviewPDF);
				Thread thread = new Thread(job);
				thread.IsBackground = true;
				thread.Start();
			}
		}
		public void spawnGeneratePreview(ProgressDialog progress)
		{
			// The work runs on the thread pool while the modal progress dialog keeps this window's
			// messages flowing.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoGeneratePreview), progress);
			progress.ShowDialog(this);
		}
		public bool spawnApply()
		{
			bool result = false;
			this.Cursor = Cursors.WaitCursor;
			ProgressDialog progress = new ProgressDialog();
			progress.Text = GetResourceString("PleaseWait");
			this.SaveProgress = progress;
			// The modal loop of the progress dialog is what waits for DoSaveXDP. When this window
			// is hidden, no dialog is shown and the save runs here instead.
			if (this.Visible) {
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.DoSaveXDP), progress);
				progress.ShowDialog(this);
			}
			else this.DoSaveXDP(progress);
			// The dialog has returned at this point, and WM_DOCUMENTMERGED may already have
			// cleared SaveProgress.
			this.SaveProgress = null;
			result = progress.Result;
			this.Cursor = Cursors.Default;
			return result;
		}
		private void DoGeneratePreview(Object status)
		{
			gm.generatePreview(status);
		}
		private void DoSaveXDP(Object status)
		{
			IProgressCallback callback = status as IProgressCallback;
			try {
				bool result = false;
				// The range 0..5 is shared with other steps that report through the same object,
				// such as the increment in updateXDP.
				callback.Begin(0, 5);
				callback.Increment(1);
				result = gm.saveXDP(this.m_XdpDoc, this.XdpPath, true, false);				
				callback.Increment(1);
				callback.Result = result;
			}
			catch (System.Exception e) {
				GuideTool.writeDebug("Error: DoSaveXDP");
				GuideTool.writeDebug(e.Message);
				GuideTool.writeDebug(e.ToString());
				// A save that threw tells the parent nothing, so no WM_DOCUMENTMERGED comes.
				if (callback != null && !this.StandAlone) callback.End();
			}
			finally {
				// End is called here only when standalone. In plugin mode the dialog is ended by
				// WM_DOCUMENTMERGED, or by the catch above when the save threw.
				if (callback != null && this.StandAlone) callback.End();
			}
		}

		//--------------------------------------------------------------------
        // Drag & Drop Handlers
        //--------------------------------------------------------------------
        private string getOleData(IDataObject data)
        {
			// The text after the first space of the UTF-16 payload is returned. For example, "abc
			// $.form1.field" gives "$.form1.field"; text with no space is kept whole. For a file
			// drop, only the first file is used, made relative to SourceDir. An empty stream or
			// any other format gives null.
			if (data.GetDataPresent( OLE_DATA_FORMAT )) {
				MemoryStream SourceMoniker = (MemoryStream)data.GetData( OLE_DATA_FORMAT );               
				if (SourceMoniker.Length > 0)  {
					UnicodeEncoding unicode = new UnicodeEncoding();
					StreamReader sr = new StreamReader(SourceMoniker, unicode);
					string sSourceData = sr.ReadToEnd();
					int n = sSourceData.IndexOf( ' ' );
					sSourceData = sSourceData.Substring( n + 1 );
					return sSourceData;
				}  
		    }
			else if (data.GetDataPresent(DataFormats.FileDrop )) {
				Object o = data.GetData(DataFormats.FileDrop);
				string file = (string)((Array)o).GetValue(0);
				return FileUtils.GetRelativeFileName(this.PathList.SourceDir, file);
			}
			return null;
        }        
        private void handleDragDrop(object sender, DragEventArgs e)
        {
            // The type is "file" for Explorer drops and empty for the other format. Flash is told
            // only while the document is active.
            string olepath = getOleData(e.Data);
			string type = "";
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) type = "file";
            
			if (olepath != null && mbIsDocActive)
            {
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_EXTERNALDROP, new string[] { "string", "string"}, new string[] { olepath, type});
				this.CallFlashFunction(request.OuterXml);
            }
        }
        private void handleDragEnter(object sender, DragEventArgs e)
        {
			// Shows the copy effect only for the two formats getOleData reads, and only while the
			// document is active.
			if (e.Data.GetDataPresent( OLE_DATA_FORMAT ) || e.Data.GetDataPresent( DataFormats.FileDrop )) {
				if (this.mbIsDocActive) {
					e.Effect = DragDropEffects.Copy;
					return;
				}
			}
			e.Effect = DragDropEffects.None;
        }

		//--------------------------------------------------------------------
        // Clipboard Handling
        //--------------------------------------------------------------------
		private void RegisterClipboardViewer()
		{
			// SetClipboardViewer returns the window that was first in the chain, which becomes the
			// next window to forward to.
			this._ClipboardViewerNext = Win32.SetClipboardViewer(this.Handle);
		}

		//--------------------------------------------------------------------
        // Message Handling
        //--------------------------------------------------------------------
		protected override void WndProc(ref Message m)
		{
			// Cleared only for messages answered through m.Result or handled by closing; every
			// other message still reaches the base window procedure.
			bool bForward = true;
			if (m.Msg == Win32.WM_DRAWCLIPBOARD) {
				//Pass the message on
				try {
					// A clipboard change that carries a readable path is reported to Flash. The
					// message is then passed down the chain even if reading failed.
					string olepath = getOleData(System.Windows.Forms.Clipboard.GetDataObject());
					if (olepath != null && olepath.Length > 0) {
						XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_CLIPBOARDCHANGED, new string[] { "string"}, new string[] { olepath});
						this.CallFlashFunction(request.OuterXml);
					}
				}
				catch (Exception e) {
					GuideTool.writeDebug("WM_DRAWCLIPBOARD");
					GuideTool.writeDebug(e.ToString());
				}
				Win32.SendMessage(_ClipboardViewerNext, m.Msg, m.WParam, m.LParam);
			}
			else if (m.Msg == Win32.WM_CHANGECBCHAIN) {
				//Removed from chain?
				if (m.WParam == _ClipboardViewerNext) {
					// wParam is the window leaving the chain. If it is our next window, its
					// successor in lParam takes its place; otherwise the notice is passed on.
					_ClipboardViewerNext = m.LParam;
				}
				else {
					Win32.SendMessage(_ClipboardViewerNext, m.Msg, m.WParam, m.LParam);
				}
			}
			else if (m.Msg == Win32.WM_DOCUMENTSAVING) {
				GuideTool.writeDebug("WM_DOCUMENTSAVING message received");

				// When the parent's save came from saveInParent, the parent is told to discard
				// without a prompt. Otherwise Yes applies changes, Cancel posts WM_PLUGINCANCEL,
				// and No discards; the parent window is then brought forward unless this window is
				// topmost.
				if(this.mbParentSaveInProgress)
				{
					mbCheckDocOnClose = false;
					this.PostToParent(Win32.WM_PLUGINDISCARDDATA);
				}
				else
				{
					DialogResult response = MessageBox.Show(this, GetResourceString("ApplyChanges"), GetResourceString("BaseTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
					if( response == DialogResult.Yes)
					{
						this.spawnApply();
					}
					else if( response == DialogResult.Cancel)
					{
						this.PostToParent(Win32.WM_PLUGINCANCEL);
					}
					else {
						mbCheckDocOnClose = false;
						this.PostToParent(Win32.WM_PLUGINDISCARDDATA);
					}
					if (!this.TopMost) Win32.SetForegroundWindow(new IntPtr(this.ParentHwnd));
				}
			}
			else if (m.Msg == Win32.WM_DOCUMENTMODIFIED) {
				GuideTool.writeDebug("WM_DOCUMENTMODIFIED message received");
				// The parent changed the document, so Flash is told to react to an external
				// change.
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_EXTERNALCHANGE, null, null);
				this.CallFlashFunction(request.OuterXml);
			}
			else if (m.Msg == Win32.WM_QUERYUNSAVEDDATA) {
				GuideTool.writeDebug("WM_QUERYUNSAVEDDATA message received");
				bForward = false;
				// The answer goes back to the sender as 1 when guides or styles are dirty, or 0
				// when they are not.
				m.Result = new System.IntPtr( Convert.ToInt32(this.isGuideDirty()) );
			}
			else if (m.Msg == Win32.WM_PREPAREFORPUBLISH) {
				GuideTool.writeDebug("WM_PREPAREFORPUBLISH message received");
				// Flash gets SourceDir and an empty second path before the XDP is saved in place.
				// The result is returned as 1 or 0.
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_UPDATEPATHS,
					new string[] {"string", "string"}, new string[] {this.PathList.SourceDir, ""});
				this.CallFlashFunction(request.OuterXml);
				bool result = gm.saveXDP(this.m_XdpDoc, this.XdpPath, true, false);
				bForward = false;
				m.Result = new IntPtr( Convert.ToInt32(result) );
			}
			else if (m.Msg == Win32.WM_GETDEPFILES) {
				GuideTool.writeDebug("WM_GETDEPFILES message received");
				// Posts one WM_PLUGINFILELIST for each dependent file that exists. The low word is
				// the path's atom; the high word is 1, or 0 for the last index. For example, three
				// files give actions 1, 1, 0.
				System.Xml.XmlNodeList deps = gm.GetDependentFiles();
				if (deps != null) {
					for (int i=0; i<deps.Count; i++) {
						FileInfo fi = this.PathList.GetResolvedFile(deps.Item(i).InnerText);
						if (fi != null && fi.Exists) {
							ushort iAtom = Win32.GlobalAddAtom(fi.FullName);
							int action = (i >= (deps.Count-1) ? 0 : 1);
							IntPtr lParam = MakeLParam(iAtom, action);
							PostToParent( Win32.WM_PLUGINFILELIST, lParam );
							GuideTool.writeDebug("Dependent Files (" + i + "): " + fi.FullName + "(" + Convert.ToString(iAtom) + ")");
						}
					}
				}
			}
			else if (m.Msg == Win32.WM_DOCUMENTSAVED) {
				GuideTool.writeDebug("WM_DOCUMENTSAVED message received");

				// wParam is the atom for the saved file. Its directory is read before DocumentID
				// is reassigned, because that setter changes SourcePath. Flash then gets the old
				// and the new directory.
				int id = m.WParam.ToInt32();
				string path = Win32.GetFileFromAtom(id);
				if (id != this.DocumentID && path.Length > 0) {
					//Update the paths in Flash
					FileInfo fiSource = new FileInfo(this.SourcePath);
					FileInfo fiNew = new FileInfo(path);
					DocumentID = id;
					XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_UPDATEPATHS,
						new string[] {"string", "string"}, new string[] {fiSource.DirectoryName, fiNew.DirectoryName});
					this.CallFlashFunction(request.OuterXml);
				}
			}
			else if (m.Msg == Win32.WM_DOCUMENTCLOSED) {
				GuideTool.writeDebug("WM_DOCUMENTCLOSED message received");
				// The parent closed the document, so this window closes without asking to save.
				this.mbCheckDocOnClose = false;
				bForward=false;
				this.Close();
			}
			else if (m.Msg == Win32.WM_DOCUMENTMERGED) {
				GuideTool.writeDebug("WM_DOCUMENTMERGED message received");
				// Ends the progress dialog that spawnApply opened in plugin mode, which lets
				// spawnApply return.
				if (SaveProgress != null) {
					this.SaveProgress.End();
					this.SaveProgress = null;
				}
			}
			else if (m.Msg == Win32.WM_DOCUMENTNEWDATA) {
				GuideTool.writeDebug("WM_DOCUMENTNEWDATA message received");
				// The parent sent fresh data: the resync watchdog stops, the XDP is reloaded from
				// XdpPath, Flash is told the template is ready, and the PDF preview is rebuilt.
				ParentMsgTimer.Stop();
				m_XdpDoc = loadXDP(this.XdpPath);
				XmlElement request = FlashUtils.createXMLRequest(FlashUtils.FUNC_TEMPLATEREADY, new string[] {"true"},null);
				this.CallFlashFunction(request.OuterXml);
				this.spawnGeneratePDF();
			}
			else if (m.Msg == Win32.WM_DOCUMENTACTIVATED) {
				this.mbIsDocActive = m.LParam.ToInt32() == 1;
				GuideTool.writeDebug("WM_DOCUMENTACTIVATED message received - " + this.mbIsDocActive.ToString());
			}
			else if (m.Msg == Win32.WM_DOCUMENTCOMMANDSTATUS) {
				GuideTool.writeDebug("WM_DOCUMENTCOMMANDSTATUS message received");
				// The parent finished the command started by saveInParent; a close deferred during
				// it is carried out now without a dirty check.
				this.mbParentSaveInProgress = false;
				if (this.mbClosePending) {
					this.mbClosePending = false;
					this.mbCheckDocOnClose = false;
					this.Close();
				}
			}
			else if (m.Msg == Win32.WM_SENDREPOSFILE) {
				GuideTool.writeDebug("WM_SENDREPOSFILE message received");
				// lParam 1 means a file was picked and wParam carries its atom; otherwise the path
				// becomes "". Either way RepositoryFilePath gets the value the wait loop in
				// spawnShowFileDialog polls.
				int result = m.LParam.ToInt32();
				if (result == 1) {
					int wparam = m.WParam.ToInt32();
					string resFile = Win32.GetFileFromAtom(wparam);
					if (resFile == null) resFile = "";
					this.PathList.RepositoryFilePath = resFile;
				}
				else {
					this.PathList.RepositoryFilePath = "";
				}
			}
			else if (m.Msg == Win32.WM_INSTALLDIR) {
				GuideTool.writeDebug("WM_INSTALLDIR message received");
				// The help file is built from the first two letters of Locale in upper case; for
				// example, "en_US" gives …\Documentation\EN\Designer.chm.
				int wparam = m.WParam.ToInt32();
				DirectoryInfo di = new DirectoryInfo(Win32.GetFileFromAtom(wparam));
				this.PathList.DesignerDir = di.FullName;
				this.m_HelpProvider.HelpNamespace = this.PathList.DesignerDir + "\\Documentation\\" +
					this.Locale.Substring(0,2).ToUpper() + "\\Designer.chm";
				if (!this.mbPDFPreviewCreated) this.spawnGeneratePDF();	//PDF not created first
				GuideTool.writeDebug("Designer Install Path: " + this.PathList.DesignerDir);
			}
			if (bForward) base.WndProc(ref m);
		}
		/// <summary>
		/// Tells the parent about a change to a dependent file: the low word of lParam is the
		/// path's atom and the high word is the action. Its thumbnails are then extracted again.
		/// </summary>
		private void DependentFileNotify(string path, int action)
		{
			FileInfo fi = PathList.GetResolvedFile(path);
			if (fi == null) return;
			
			ushort atom = Win32.GlobalAddAtom(fi.FullName);
			IntPtr lParam = MakeLParam(atom, action);
			PostToParent( Win32.WM_PLUGINFILE, lParam );
			GuideTool.writeDebug("Plugin File Notification: " + fi.FullName + "(" + Convert.ToString(atom) + ") - " + Convert.ToString(action));

			PathList.ExtractThumbnails(fi);
		}
		private IntPtr MakeLParam( int LoWord, int HiWord)
		{
			// Packs two 16-bit values; for example, LoWord 0x1234 and HiWord 1 give 0x00011234.
			// The low word is masked, so bits above 16 cannot leak into the high word.
			return (System.IntPtr)((HiWord << 16) | (LoWord & 0xffff));			
		}
		public bool PostToParent( int msg )
		{
			// The document id goes in lParam when it is positive, and zero otherwise.
			if (this.DocumentID > 0) return PostToParent( msg, new IntPtr( this.DocumentID ) );
			else return PostToParent( msg, IntPtr.Zero );
		}
		public bool PostToParent( int msg, IntPtr lParam )
		{
			// PluginID travels as wParam, so the parent can tell which plugin posted.
			IntPtr pluginId = new IntPtr( this.PluginID );
			return PostToParent( msg, pluginId, lParam );
		}
        private bool PostToParent( int msg, IntPtr wParam, IntPtr lParam )
        {
            // In standalone mode nothing is posted and true is returned. Otherwise the result is
            // PostMessage's.
            bool bPosted = true;
            if (!this.StandAlone) {
				Message m;
                m = new Message();				
                m.HWnd = new IntPtr(this.ParentHwnd);
                m.Msg = msg;
                if (wParam != IntPtr.Zero) m.WParam = wParam;
                if (lParam != IntPtr.Zero) m.LParam = lParam;
                bPosted = Win32.PostMessage(m.HWnd, m.Msg, m.WParam, m.LParam);
            }
            return bPosted;
        }
		private void spawnShowFileDialog(string sTitle, string sFilter, string sInitDir)
		{
			// In repository mode the window minimizes, asks the parent for a file, and polls every
			// 500 ms, pumping messages, until WM_SENDREPOSFILE fills RepositoryFilePath. The
			// window is then restored. Otherwise the ordinary dialog is used, and
			// GetFileDialogResult reads whichever answer applies.
			if (this.RepositoryId > 0) {
 				this.PathList.RepositoryFilePath = null;
				this.WindowState = FormWindowState.Minimized;
				this.PostToParent( Win32.WM_PICKREPOSFILE );
                while (this.PathList.RepositoryFilePath == null) {
                    Thread.Sleep(500);
                    Application.DoEvents();
                }
				this.WindowState = FormWindowState.Normal;
			}
			else {
				//Display the dialog
				m_FileOpen.Title = sTitle;
				m_FileOpen.Filter = sFilter;
				m_FileOpen.FileName = "";
				m_FileOpen.InitialDirectory = sInitDir;
				m_FileOpen.ShowDialog( this );
			}
		}
		public string GetFileDialogResult()
		{
            // Must follow spawnShowFileDialog: it returns the repository answer in repository
            // mode, and the open dialog's file name otherwise.
            if (this.RepositoryId > 0) return this.PathList.RepositoryFilePath;
			else return m_FileOpen.FileName;
		}
		private void ParentMsgTimeout( object source, ElapsedEventArgs e)
		{
			// Stopped before the message box, so a one-shot timer cannot show the error twice.
			ParentMsgTimer.Stop();
			MessageBox.Show(this, GetResourceString("DesignerTimeoutError"), GetResourceString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
		}		
    }
}

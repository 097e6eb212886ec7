/*
 * Gathers Win32 interop for managing windows, exchanging messages, sharing strings as global
 * atoms, expanding short paths and reading INI values. The private fdpi_ names become system-wide
 * message numbers through RegisterWindowMessage, exposed as the WM_ properties, so two processes
 * can agree on message IDs at run time. GetFileFromAtom reads back a string held in the global
 * atom table. ThrowLastError turns the last stored Win32 error into a managed exception.
 */
using System ;
using System.Runtime.InteropServices ;
using System.Text ;

namespace  Adobe.Flash.Container.Utils {
	internal class Win32 {
		//Windows Consts
		public const int GWL_HWNDPARENT = -8 ; 
		/// <summary>
		/// 0x80000000 does not fit in a positive int, so the unchecked cast stores it as the
		/// negative int with the same bit pattern, matching the int value parameter of
		/// SetWindowLong.
		/// </summary>
		public const int WS_POPUP = unchecked((int)0x80000000) ; 
		public const int WS_CHILD = unchecked((int)0x40000000) ; 
		public const int WS_EX_TOPMOST = 8 ; 
		/// <summary>
		/// These two messages belong to the clipboard viewer chain joined with SetClipboardViewer.
		/// A viewer gets WM_DRAWCLIPBOARD when the contents change and WM_CHANGECBCHAIN when
		/// another viewer leaves, and must pass each one on to the next window in the chain.
		/// </summary>
		public const int WM_DRAWCLIPBOARD = 0x0308 ; 
		public const int WM_CHANGECBCHAIN = 0x030D ;

		//A bunch of difinitions to communicate with the IDE.
		private const string MSG_DOCUMENTMODIFIED = "fdpi_DocumentModified" ;
		/// <summary>
		/// Each name becomes a message number only through RegisterWindowMessage below, so the
		/// other process must register exactly the same string to get the same number.
		/// </summary>
		private const string MSG_DOCUMENTSAVED = "fdpi_DocumentSaved" ;
		private const string MSG_DOCUMENTCLOSED = "fdpi_DocumentClosed" ;
		private const string MSG_DOCUMENTMERGED = "fdpi_DocumentMerged" ;
		private const string MSG_DOCUMENTNEWDATA = "fdpi_DocumentNewData" ;
		private const string MSG_DOCUMENTSAVING = "fdpi_DocumentSaving" ;
		private const string MSG_DOCUMENTACTIVATED = "fdpi_DocumentActivated" ;
		private const string MSG_DOCUMENTCOMMANDSTATUS = "fdpi_DocumentCommandStatus" ;
		private const string MSG_QUERYUNSAVEDDATA = "fdpi_QueryUnsavedData" ;
		private const string MSG_PREPAREFORPUBLISH = "fdpi_PrepareForPublish" ;
		private const string MSG_GETDEPFILES = "fdpi_GetDepFiles" ;
		private const string MSG_PICKREPOSFILE = "fdpi_PluginPickReposFile" ;
		private const string MSG_SENDREPOSFILE = "fdpi_SendReposFile" ;
		private const string MSG_INSTALLDIR = "fdpi_PluginSendInstallPath" ;
		private const string MSG_APPDATADIR =	"fdpi_PluginSendAppData" ;
		private const string MSG_PLUGINFILE = "fdpi_PluginFile" ;
		private const string MSG_PLUGINSTARTUP = "fdpi_PluginStartup" ;
		private const string MSG_PLUGINSHUTDOWN = "fdpi_PluginShutdown" ;
		private const string MSG_PLUGINNEWDATA = "fdpi_PluginNewData" ;
		private const string MSG_PLUGINDISCARDDATA = "fdpi_PluginDiscardData" ;
		private const string MSG_PLUGINCANCEL = "fdpi_PluginCancel" ;
		private const string MSG_PLUGINREQUESTDOC = "fdpi_PluginRequestDocument" ;
		private const string MSG_PLUGINFILELIST = "fdpi_PluginFileList" ;
		private const string MSG_PLUGINSAVE = "fdpi_PluginSave" ;
		private const string MSG_PLUGINSAVEAS = "fdpi_PluginSaveAs" ;
		private const string MSG_PLUGINSAVEASPREVIEW = "fdpi_PluginSaveAsPreview" ;

		// Win32 API functions
		[DllImport("user32.dll", SetLastError = true)] 
		public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		/// <summary>
		/// Because SetLastError is set, a failing call's error code can be read right after it
		/// through ThrowLastError.
		/// </summary>
		[DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
		public static extern int SetWindowLong(IntPtr window, int index, int value);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Returns the handle of the next viewer in the chain. The caller keeps it to forward
		/// clipboard messages and later passes it to ChangeClipboardChain.
		/// </summary>
		[DllImport("User32.dll")] 
		public static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

		/// <summary>
		/// Takes hWndRemove out of the chain, joining hWndNewNext in its place.
		/// </summary>
		[DllImport("User32.dll")]
		public static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

		/// <summary>
		/// SendMessage waits until the target window has handled the message and returns its
		/// result, while PostMessage only queues the message and returns. SendNotifyMessage waits
		/// only when the target belongs to the calling thread.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)]
		public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool SendNotifyMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// The name is marshalled as an ANSI string. The system gives the same number for the same
		/// name in every process, in the 0xC000 to 0xFFFF range, or 0 on failure.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int RegisterWindowMessage([MarshalAs(UnmanagedType.LPStr)] string lpString);

		/// <summary>
		/// Adds the string to the global atom table, which all processes share, and returns its
		/// 16-bit atom, or 0 on failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] 
		public static extern ushort GlobalAddAtom(string lpString); 

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] 
		public static extern int GlobalGetAtomName(ushort nAtom, [Out] char[] lpBuffer, int nSize); 

		/// <summary>
		/// Expands a short 8.3 path into its long form. The return value is the length written, the
		/// needed size if longPathLength is too small, or 0 on failure.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		public static extern int GetLongPathName([MarshalAs(UnmanagedType.LPTStr)] string path,
			[MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath, int longPathLength); 

		/// <summary>
		/// Reads a value from a section of an INI file and copies def into retVal when the key is
		/// missing.
		/// </summary>
		[DllImport("kernel32", CharSet = CharSet.Unicode)]
		public static extern int GetPrivateProfileString(string section,string key,string def,
			StringBuilder retVal,int size,string filePath);

		/// <summary>
		/// This is meaningful only right after a call declared with SetLastError, such as
		/// SetParent, SendMessage or GlobalGetAtomName. The other imports here do not store their
		/// error.
		/// </summary>
		public static void ThrowLastError () {
			Marshal.ThrowExceptionForHR (Marshal.GetHRForLastWin32Error ());
		}

		#region Message Handles
		/// <summary>
		/// Each getter calls RegisterWindowMessage again instead of caching the result. Registering
		/// an existing name returns its existing number, so repeated reads give the same value for
		/// the session.
		/// </summary>
		public static int WM_DOCUMENTMODIFIED
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTMODIFIED);
			}
		}
		public static int WM_DOCUMENTSAVED
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTSAVED);
			}
		}
		public static int WM_DOCUMENTCLOSED
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTCLOSED);
			}
		}
		public static int WM_DOCUMENTMERGED
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTMERGED);
			}
		}
		public static int WM_DOCUMENTNEWDATA
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTNEWDATA);
			}
		}
		public static int WM_DOCUMENTSAVING
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTSAVING);
			}
		}
		public static int WM_DOCUMENTACTIVATED
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTACTIVATED);
			}
		}
		public static int WM_DOCUMENTCOMMANDSTATUS
		{
			get
			{
				return RegisterWindowMessage (MSG_DOCUMENTCOMMANDSTATUS);
			}
		}
		public static int WM_QUERYUNSAVEDDATA
		{
			get
			{
				return RegisterWindowMessage (MSG_QUERYUNSAVEDDATA);
			}
		}
		public static int WM_PREPAREFORPUBLISH
		{
			get
			{
				return RegisterWindowMessage (MSG_PREPAREFORPUBLISH);
			}
		}
		public static int WM_GETDEPFILES
		{
			get
			{
				return RegisterWindowMessage (MSG_GETDEPFILES);
			}
		}
		public static int WM_PICKREPOSFILE
		{
			get
			{
				return RegisterWindowMessage (MSG_PICKREPOSFILE);
			}
		}
		public static int WM_SENDREPOSFILE
		{
			get
			{
				return RegisterWindowMessage (MSG_SENDREPOSFILE);
			}
		}
		public static int WM_INSTALLDIR
		{
			get
			{
				return RegisterWindowMessage (MSG_INSTALLDIR);
			}
		}
		public static int WM_APPDATADIR
		{
			get
			{
				return RegisterWindowMessage (MSG_APPDATADIR);
			}
		}
		public static int WM_PLUGINFILE
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINFILE);
			}
		}
		public static int WM_PLUGINSTARTUP
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINSTARTUP);
			}
		}
		public static int WM_PLUGINSHUTDOWN
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINSHUTDOWN);
			}
		}
		public static int WM_PLUGINNEWDATA
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINNEWDATA);
			}
		}
		public static int WM_PLUGINDISCARDDATA
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINDISCARDDATA);
			}
		}
		public static int WM_PLUGINCANCEL
		{
			get
			{
				return RegisterWindowMessage (MSG_PLUGINCANCEL);
			}
		}
		public static int WM_PLUGINREQUESTDOC
		{
			get
			{
				return RegisterWindowMessage(MSG_PLUGINREQUESTDOC);
			}
		}
		public static int WM_PLUGINFILELIST
		{
			get
			{
				return RegisterWindowMessage(MSG_PLUGINFILELIST);
			}
		}
		public static int WM_PLUGINSAVE
		{
			get
			{
				return RegisterWindowMessage(MSG_PLUGINSAVE);
			}
		}
		public static int WM_PLUGINSAVEAS
		{
			get
			{
				return RegisterWindowMessage(MSG_PLUGINSAVEAS);
			}
		}
		public static int WM_PLUGINSAVEASPREVIEW
		{
			get
			{
				return RegisterWindowMessage(MSG_PLUGINSAVEASPREVIEW);
			}
		}
		#endregion
		/// <summary>
		/// The int is cast to ushort, so only its low 16 bits select the atom. For example, 0x1C001
		/// reads atom 0xC001.
		/// </summary>
		public static string GetFileFromAtom (int atom) {
			int nBufferSize = 1024;
			char[] buffer = new char [nBufferSize];
			// nBufferSize is replaced by the count of chars copied, so the string below takes only
			// those chars. If the atom does not exist, the count is 0 and the method returns an
			// empty string without throwing.
			nBufferSize = GlobalGetAtomName ((ushort) atom, buffer, nBufferSize); 
			string fileName = new String (buffer, 0, nBufferSize);
			// Trim removes leading and trailing whitespace from the name before it is returned.
			return (fileName.Trim ());
		}
	}
}

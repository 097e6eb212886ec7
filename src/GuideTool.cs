/*
 * Starts the guide-building tool. It parses command-line switches, builds the main dialog and
 * passes it the host window, plugin and document identifiers. It then resolves the XDP file and
 * the SWF interface and runs the message loop. Each failure before the loop shows a message box or
 * logs, then returns, which ends the process. Debug text goes to the console and, when GB_DEBUG is
 * true, to a log file that the first write of each run truncates.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;

using System.IO;
using System.Diagnostics;

using Adobe.Flash.Container.Utils;

namespace Adobe.Flash.Container
{
    class GuideTool
    {

        [STAThread]
        static void Main(string[] args)
        {
            // Passing false truncates the log file so each run starts a fresh log; every later
            // call appends.
            writeDebug("Guide Builder Debug Log - " + DateTime.Now.ToLongDateString() + " " + 
                        DateTime.Now.ToShortTimeString(), false);
            writeDebug("------------------------------------------------------------------------------------");
            writeDebug(String.Join(" ", args));
            writeDebug(".NET Version: " + Environment.Version.ToString());

            Arguments CommandLine = new Arguments(args);
            string swfPath = CommandLine["swf"];
            string xdpPath = CommandLine["xdp"];
            string savePath = CommandLine["out"];
            string srcPath = CommandLine["src"];
            string customTreePath = CommandLine["f"];
            string packetOnly = CommandLine["packetonly"];
            string writeXliffPacket = CommandLine["translation"];

            MainDialog app = null;
            try
            {
                // A construction failure shows only a generic message to the user, while its
                // message and stack trace go to the log.
                app = new MainDialog();
            }
            catch (Exception e) 
            {
                MessageBox.Show("Unexpected Error", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				writeDebug(e.Message);
				writeDebug(e.StackTrace);
                return;
            }
           
            app.Width = MainDialog.WIDTH_MAX;
            app.Height = 768;
			app.ArgList = CommandLine;

            string locale = CommandLine["locale"];
            if (locale != null && locale.Length > 0){
                app.Locale = locale;
            }
            // The id, hwnd, docid and ide switches go through Convert.ToInt32, which throws on
            // non-numeric text.
            string pluginID = CommandLine["id"];
            if (pluginID != null){
                app.PluginID = Convert.ToInt32(pluginID);
            }
            string parentHwnd = CommandLine["hwnd"];
            if (parentHwnd != null)
            {
                app.ParentHwnd = Convert.ToInt32(parentHwnd);
            }
            string docId = CommandLine["docid"];
            if (docId != null)
            {
                app.DocumentID = Convert.ToInt32(docId);
            }
            string repositoryId = CommandLine["ide"];
            if (repositoryId != null)
            {
                app.RepositoryId = Convert.ToInt32(repositoryId);
            }

            // Stand-alone means started without a host: missing either hwnd or id counts, and such
            // runs stop below unless the dialog is in debug mode.
            app.StandAlone = (parentHwnd == null || pluginID == null);
            
			if (app.StandAlone && !app.DebugMode) {
			    MessageBox.Show(app, app.GetResourceString("StandaloneNotAllowed"), app.GetResourceString("Error"),
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			
            // With no xdp switch the user picks the file; if the path is empty afterwards, the
            // program ends without a message.
            if (xdpPath == null || xdpPath.Length == 0) {
                xdpPath = app.pickXDPFile();
            }

            app.XdpPath = xdpPath;

			writeDebug("XDP Path: " + app.XdpPath);
			
            if (app.XdpPath.Length == 0)
            {
                return;
            }
            
            
            // A missing file gives CouldNotLoadXdp. An existing file whose XdpDoc is still null
            // gives CouldNotLoadXdp2, so the message tells an absent file from an unreadable one.
            if (!File.Exists(app.XdpPath) || app.XdpDoc == null){
                string messageId = "CouldNotLoadXdp";
                if (app.XdpDoc == null && File.Exists(app.XdpPath)) {
			                                        messageId = "CouldNotLoadXdp2";
			                                    }
                MessageBox.Show(app, app.GetResourceString(messageId) + "\n" + app.XdpPath, app.GetResourceString("Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            
            app.PathList.ExternalFilePath = customTreePath;
            app.PathList.SavePath = savePath;

            // The src switch is used only when hosted; stand-alone runs keep the dialog's own
            // SourcePath.
            if (!app.StandAlone)
            {
                if (srcPath != null) app.SourcePath = srcPath;
            }

            // Convert.ToBoolean accepts only true or false, in any letter case, and throws on
            // other text.
            if (packetOnly != null) app.SavePacketOnly = Convert.ToBoolean(packetOnly);
            if (writeXliffPacket != null) app.WriteXliffPacket = Convert.ToBoolean(writeXliffPacket);
            

            FileInfo finfo;

            // Lookup order, e.g. locale fr_FR with no swf switch: first
            // swf\ActivityGuideUI_fr_FR.swf under the exe folder, then ActivityGuideUI_en_US.swf,
            // then ActivityGuideUI.swf. Locale switches to en_US only if the en_US file exists. A
            // rooted swf path is used as given, with no fallback.
            if (swfPath == null || swfPath.Length == 0) {
                swfPath = "ActivityGuideUI_" + app.Locale + ".swf";
            }
            finfo = new FileInfo(swfPath);
            
            if (!Path.IsPathRooted(swfPath)){
                DirectoryInfo dir = new DirectoryInfo(app.PathList.ExeDir + @"\swf");
                finfo = new FileInfo(dir.FullName + Path.DirectorySeparatorChar + swfPath);
                if (!finfo.Exists){
                    swfPath = "ActivityGuideUI_en_US.swf";
                    finfo =new FileInfo(dir.FullName + Path.DirectorySeparatorChar + swfPath);
                    if (finfo.Exists) app.Locale = "en_US";
                }
                if (!finfo.Exists){
                    swfPath = "ActivityGuideUI.swf";
                    finfo =new FileInfo(dir.FullName + Path.DirectorySeparatorChar + swfPath);
                }
            }
            app.PathList.SwfPath = finfo.FullName;

			writeDebug("SWF Path: " + app.PathList.SwfPath);

            // FlashVars to send to SWF
            string localeChain = app.Locale;
    
            // The current locale leads and every other known locale follows once, e.g. Locale
            // de_DE with locales en_US, de_DE, fr_FR gives localeChain=de_DE,en_US,fr_FR.
            foreach (string localeCode in LocaleMap.locales)
            {
                if (!localeCode.Equals(app.Locale)) localeChain += "," + localeCode;
            }

			localeChain = "localeChain=" + localeChain;
            
			app.flashPlayer.FlashVars = localeChain;
            
            // The last fallback file may also be missing, so existence is checked again before
            // loading.
            if (!File.Exists(app.PathList.SwfPath)){
                MessageBox.Show(app, app.GetResourceString("CouldNotLoadSwf") + "\n" + app.PathList.SwfPath, 
                    app.GetResourceString("Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
                        
            app.flashPlayer.LoadMovie(0, app.PathList.SwfPath);

            try
            {
                // A non-empty hidden switch runs the loop without the dialog, so the loop does not
                // show it and closing it does not end the loop. Otherwise the loop ends when the
                // dialog closes.
                string hidden = CommandLine["hidden"];
                if (hidden != null && hidden.Length > 0)
                {
                    Application.Run();
                }else
                {
                    Application.Run(app);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

        }

        /// <summary>
        /// GB_DEBUG is read again on every call; only the value true, in any case, enables debug
        /// mode.
        /// </summary>
        public static bool isDebug()
        {
            string debugEnv = System.Environment.GetEnvironmentVariable("GB_DEBUG");
            return (debugEnv != null && debugEnv.ToLower().Equals("true"));
        }

        public static void writeDebug(string txt)
        {
            writeDebug(txt, true);
        }

        /// <summary>
        /// Each line always goes to the console. In debug mode it is also written to
        /// GuideBuilder-debug.txt under FileUtils.DebugDir, creating that folder first. The file is
        /// opened and closed for each line, and a failed write does not reach the caller.
        /// </summary>
        public static void writeDebug(string txt, bool append)
        {
            Console.WriteLine(txt);
        
            if (isDebug())
            {
                if (!System.IO.Directory.Exists(FileUtils.DebugDir)){
                    System.IO.Directory.CreateDirectory(FileUtils.DebugDir);
                }
                try
                {
                    TextWriter tw = new StreamWriter(FileUtils.DebugDir + @"\GuideBuilder-debug.txt", append, new System.Text.UTF8Encoding());
                    tw.WriteLine(txt);
                    tw.Close();
                }
                catch { }
            }
        }
    }
}

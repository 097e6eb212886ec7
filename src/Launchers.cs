/*
 * Each launcher carries one request from the SWF interface. The request's parameters and a
 * callback name are set as public fields, and execute does the work. The result is then wrapped by
 * FlashUtils.createXMLRequest and sent back through CallFlashFunction. Work on the dialog goes
 * through app.Invoke, which runs the delegate on the form's thread and waits for it, so execute
 * can run on another thread. CreatePreviewLauncher also sets EventStopped when it finishes so a
 * waiting thread can go on.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using System.Threading;

using Adobe.Flash.Container.Utils;
using ICSharpCode.SharpZipLib.Zip;

namespace Adobe.Flash.Container
{
    public abstract class BaseLauncher
    {
        protected MainDialog app = null;
        /// <summary>
        /// Name of the SWF function that receives the result; it must be set before execute.
        /// </summary>
        public string callback;

        public BaseLauncher(MainDialog parent)
        {
            app = parent;
        }

        public abstract void execute();
    }

    public class SaveXDPLauncher: BaseLauncher
    {
        public bool saveAs = false;
        public string copyFrom = null;
        public string filter = null;

        public SaveXDPLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            // The apply delegate's bool is sent back as the lowercase text true or false.
            bool result = (bool) app.Invoke(app.applyDelegate);
            XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{ Convert.ToString(result).ToLower() });
            app.CallFlashFunction( xmlRequest.OuterXml);
        }
    }

    public class CloseAppLauncher : BaseLauncher
    {
        public CloseAppLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            app.Invoke(app.closeFormDelegate);
        }
    }

    public class SaveCSSLauncher : BaseLauncher
    {
        public string saveAs = null;
        public string filter = null;
        public string copyFrom = null;
        public bool showDialog = false;
        
        
        private GuideManager gm = GuideManager.Instance;

        public SaveCSSLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            gm.clearOutputBuffers();
            // The four fields are passed to saveCSSDelegate in this order, and the text it returns
            // goes to the callback.
            string result = (string) app.Invoke(app.saveCSSDelegate, new object[]{saveAs, filter, copyFrom, showDialog} );
            XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{result});
            app.CallFlashFunction( xmlRequest.OuterXml);
        }
    }
    
    public class FileDialogLauncher : BaseLauncher
    {
        public string filter;
        public bool makeRelative = false;

        public FileDialogLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            string message = app.GetResourceString("BrowseForFile");
            string initialPath = "";
            // The dialog opens in the folder of the current source file if that file exists,
            // otherwise in My Documents.
            FileInfo info = new FileInfo(app.SourcePath);
            if (info.Exists){
                initialPath = info.DirectoryName;
            }else{
                initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            
            app.Invoke(app.showFileDialogDelegate, new object[]{message, filter, initialPath}); 
            // Invoke returns only after the dialog closes, so the choice is already stored when it
            // is read here.
            string result = app.GetFileDialogResult();
            // With makeRelative, a non-empty choice becomes a path relative to the source folder;
            // an empty result is sent unchanged.
            if (makeRelative && result != null && result.Length > 0){
                result = FileUtils.GetRelativeFileName(app.PathList.SourceDir, result);
            }
            XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{result});
            app.CallFlashFunction( xmlRequest.OuterXml);
        }        
    }

    public class GetFileContentsLauncher : BaseLauncher
    {
    
        public string fileName;
        public string zipFilePath;
        public string defaultFile;
        
        public GetFileContentsLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            // This launcher runs on the calling thread with no Invoke; the text from
            // getFileAsString goes straight to the callback.
            string result = app.getFileAsString(fileName, zipFilePath, defaultFile);
            XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{result});
            app.CallFlashFunction( xmlRequest.OuterXml);
        }        
    }

    public class CreatePreviewLauncher : BaseLauncher
    {
        private GuideManager gm = GuideManager.Instance;
        
        public int guideIndex;
        public bool excludeScripting;
        public bool quickPreview;
        public bool compileRequired;
        public bool showPreview;
        public bool pdfPreview;

        /// <summary>
        /// Set at the end of execute so a thread waiting on this event knows the preview work has
        /// finished.
        /// </summary>
        public ManualResetEvent EventStopped;
        
        public CreatePreviewLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {
            string result = startGeneratePreviewProcess();
            // A null result means the preview was aborted, and then no callback is made.
            if (callback != null && result != null)
            {
                XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{result});
                app.CallFlashFunction( xmlRequest.OuterXml);
            }            
            EventStopped.Set();
        }

        
        /// <summary>
        /// Decides whether a compile is needed, compiles if so, can launch the preview, and returns
        /// the message for the SWF. That message is an empty string on success, an error text, or
        /// null when the progress dialog was aborting.
        /// </summary>
        private string startGeneratePreviewProcess(){
                
            ProgressDialog dlg = new ProgressDialog();
            app.PreviewProgress = dlg;
            
            if (showPreview) app.Invoke(app.updateCursorDelegate, new object[]{ Cursors.WaitCursor });

            gm.clearOutputBuffers();

            // A compile is forced when tmpPreview.swf is missing, when this is not a quick
            // preview, or when the guide's SWC timestamps fail validation. The timestamp check
            // runs only when the preview is shown or a compile is already due.
            string swfPath = gm.PathList.PreviewDir + Path.DirectorySeparatorChar + "tmpPreview.swf";
            if (!File.Exists(swfPath)){
                compileRequired = true;
            }
            
            if (!quickPreview) compileRequired = true;

            // The XDP is deep-cloned, so updateXDP works on this preview copy rather than on
            // app.XdpDoc.
            gm.PreviewXDP = app.XdpDoc.Clone() as XmlDocument;

            if (showPreview || compileRequired){
                app.updateXDP(gm.PreviewXDP);
                if (!gm.validateSwcTimestamps(guideIndex)){
                   compileRequired = true;
                }
            }

            dlg.Text = app.GetResourceString("GeneratingPreview");
            dlg.BasePath = gm.PathList.PreviewDir;
            dlg.GuideIndex = guideIndex;
            dlg.CompileRequired = compileRequired;
            dlg.ExcludeScripting = excludeScripting;
            dlg.QuickPreview = quickPreview;
            dlg.IsPreview = true;
            dlg.PdfPreview = pdfPreview;
            // Result starts true, so a run that needs no compile, or whose dialog is hidden,
            // counts as success. It becomes false only when a compile starts, and stays false
            // unless generation sets it.
            dlg.Result = true;           

            if (compileRequired && app.Visible){
                
                dlg.Result = false;

                // We need to run this part synchronously
                if (showPreview){
                    // When the preview is shown, generation runs on the form's thread through
                    // Invoke. Otherwise the dialog is initialised and generation runs on this
                    // thread. Either way the call returns only once generation ends.
                    app.Invoke(app.generatePreviewDelegate, new object[]{dlg});
                }else{
                   dlg.Init();
                   gm.generatePreview(dlg);                        
                }
            }
            
            
            if (!dlg.Result) dlg.ResponseMsg = app.GetResourceString("Error") + ": " + app.GetResourceString("PreviewNotFound");
            
            if (showPreview && dlg.Result && guideIndex >= 0 && !dlg.IsAborting){
                // launchPreview returns an empty string on success, so Result follows its length
                // and its text becomes the response.
                string result = gm.launchPreview(guideIndex, quickPreview, pdfPreview);
                dlg.Result = (result.Length == 0);
                dlg.ResponseMsg = result;
            }

            if (showPreview) app.Invoke(app.updateCursorDelegate, new object[]{ Cursors.Default });
                             
            app.PreviewProgress = null;
            
            // Aborting always gives null, so execute skips the callback; otherwise a missing
            // message becomes an empty string.
            if (dlg.ResponseMsg == null && !dlg.IsAborting){
                dlg.ResponseMsg = "";
            }
            else if (dlg.IsAborting){
                dlg.ResponseMsg = null;
            }
            
            return dlg.ResponseMsg;
        }
    }


    
    
    
    public class ImportGuideLauncher : BaseLauncher
    {
        public string fileName;
    
        public ImportGuideLauncher(MainDialog parent): base(parent) {}

        public override void execute()
        {          
            // With no file name the user is asked for an XDP, starting in the source file's folder
            // or in My Documents.
            if (fileName == null){
                string message = app.GetResourceString("ChooseXDP");
                string initialPath = "";
                string filter = app.GetResourceString("XDP") + " (*.xdp)|*.xdp|" + app.GetResourceString("AllFiles") + " (*.*)|*.*";
                FileInfo info = new FileInfo(app.SourcePath);
                if (info.Exists){
                    initialPath = info.DirectoryName;
                }else{
                    initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }

                app.Invoke(app.showFileDialogDelegate, new object[]{message, filter, initialPath});
                fileName = app.GetFileDialogResult();                    
            }            

            string result = null;

            if (fileName != null && fileName.Length > 0)
            {                
                XmlTextReader textReader = null;
                try
                {
                    // The file is read with no XmlResolver, so external references are not
                    // fetched, and only significant whitespace is kept; Normalize then merges
                    // adjacent text nodes.
                    textReader = new XmlTextReader (fileName);
                    textReader.XmlResolver = null;
                    textReader.WhitespaceHandling = WhitespaceHandling.Significant;
                    XmlDocument tmpXDP = new XmlDocument();
                    tmpXDP.PreserveWhitespace = true;
                    tmpXDP.Load(textReader);
                    tmpXDP.Normalize();
                    
                    // Only the guides element is returned, after UnzipGuidePacket has expanded its
                    // zipped guide packet.
                    XmlElement guideElement = GuideUtils.GetGuidesElement(tmpXDP);
                    
                    if (guideElement != null)
                    {
                        GuideUtils.UnzipGuidePacket(guideElement);
                        result = guideElement.OuterXml;
                    }
                }
                catch (Exception e)
                {
                    GuideTool.writeDebug("Error: importGuideLauncher");
                    GuideTool.writeDebug(e.Message);
                    GuideTool.writeDebug(e.ToString());
                }finally{
                    if (textReader != null) textReader.Close();
                    if (result == null) result = "";
                }
            }

            XmlElement xmlRequest = FlashUtils.createXMLRequest(callback, new string[]{"string"}, new string[]{result});
            app.CallFlashFunction( xmlRequest.OuterXml);        
        }        
    }


}

/*
 * Shows one save prompt, chosen by UseDirectoryDialog. It is either a DirectoryDialog rooted at
 * RootDirectory that uses the given culture, or the standard SaveFileDialog. Callers set the
 * public fields, call ShowDialog, then read FileName.
 */
using System.ComponentModel;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;

using Adobe.Flash.Container.Utils;


namespace Adobe.Flash.Container.Utils
{
    public class GBSaveFileDialog
    {
        private System.Globalization.CultureInfo m_Culture;

        public GBSaveFileDialog(System.Globalization.CultureInfo culture){
            m_Culture = culture;
        }
        
        /// <summary>
        /// RootDirectory is used only by the directory dialog, and DefaultExt and Filter only by
        /// the file dialog.
        /// </summary>
        public string RootDirectory;
        public string InitialDirectory;
        public string FileName;
        public string DefaultExt;
        public string Filter;
        public string Title;
        
        public bool UseDirectoryDialog = false;
        
        public DialogResult ShowDialog(IWin32Window parent){
            
            DialogResult result = DialogResult.None;
            if (UseDirectoryDialog)
            {
                DirectoryDialog dlg = new DirectoryDialog(RootDirectory, m_Culture);
                dlg.FileName = FileName;
                dlg.InitialDirectory = InitialDirectory;
                dlg.Text = Title;
                result = dlg.ShowDialog(parent);
                FileName = dlg.FileName;
            }else
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = FileName;
                dlg.InitialDirectory = InitialDirectory;
                dlg.DefaultExt = DefaultExt;
                dlg.Filter = Filter;
                // AddExtension appends DefaultExt when the typed name has none, and
                // CheckPathExists rejects a folder that does not exist.
                dlg.AddExtension = true;
                dlg.CheckPathExists = true;
                dlg.Title = Title;
                result = dlg.ShowDialog(parent);
                // FileName is copied back whatever the dialog result, so callers check the
                // returned DialogResult before using it.
                FileName = dlg.FileName;
            }
            return result;
        }
    }
}

namespace Adobe.Flash.Container.Utils {
	using System;
	using System.Globalization;
	using System.IO;
	using System.Resources;
	using System.Windows.Forms;

	/// <summary>
	/// Saves a file inside one folder tree (a repository): the folders under the root and a file
	/// name. OK sets FileName to the chosen folder joined with the name.
	/// </summary>
	public class DirectoryDialog : Form {
		public string FileName;
		public string InitialDirectory;

		private TreeView m_Folders = new TreeView();
		private TextBox m_Name = new TextBox();

		public DirectoryDialog(string root, CultureInfo culture) {
			ResourceManager resources = new ResourceManager("Adobe.Flash.Container.Properties.Resources", typeof(DirectoryDialog).Assembly);
			Label folderLabel = new Label();
			Label nameLabel = new Label();
			Button ok = new Button();
			Button cancel = new Button();
			folderLabel.Text = resources.GetString("Folder", culture);
			nameLabel.Text = resources.GetString("FileName", culture);
			ok.Text = resources.GetString("OK", culture);
			cancel.Text = resources.GetString("Cancel", culture);
			ok.DialogResult = DialogResult.OK;
			cancel.DialogResult = DialogResult.Cancel;
			folderLabel.SetBounds(12, 12, 360, 20);
			m_Folders.SetBounds(12, 34, 360, 220);
			nameLabel.SetBounds(12, 264, 360, 20);
			m_Name.SetBounds(12, 286, 360, 20);
			ok.SetBounds(216, 318, 75, 25);
			cancel.SetBounds(297, 318, 75, 25);
			m_Folders.HideSelection = false;
			this.ClientSize = new System.Drawing.Size(384, 355);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.StartPosition = FormStartPosition.CenterParent;
			this.ShowInTaskbar = false;
			this.AcceptButton = ok;
			this.CancelButton = cancel;
			this.Controls.AddRange(new Control[] { folderLabel, m_Folders, nameLabel, m_Name, ok, cancel });
			m_Folders.Nodes.Add(AddFolders(new DirectoryInfo(root)));
		}

		private static TreeNode AddFolders(DirectoryInfo dir) {
			TreeNode node = new TreeNode(dir.Name);
			node.Tag = dir.FullName;
			foreach(DirectoryInfo sub in dir.GetDirectories()) {
				node.Nodes.Add(AddFolders(sub));
			}
			return node;
		}

		private static TreeNode FindFolder(TreeNode node, string path) {
			if(string.Equals((string)node.Tag, path, StringComparison.OrdinalIgnoreCase)) {
				return node;
			}
			foreach(TreeNode child in node.Nodes) {
				TreeNode found = FindFolder(child, path);
				if(found != null) {
					return found;
				}
			}
			return null;
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);
			m_Name.Text = FileName;
			TreeNode start = null;
			if(InitialDirectory != null && InitialDirectory.Length > 0) {
				start = FindFolder(m_Folders.Nodes[0], new DirectoryInfo(InitialDirectory).FullName);
			}
			m_Folders.Nodes[0].Expand();
			m_Folders.SelectedNode = (start != null) ? start : m_Folders.Nodes[0];
			m_Folders.SelectedNode.EnsureVisible();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			base.OnClosing(e);
			if(this.DialogResult == DialogResult.OK) {
				TreeNode folder = (m_Folders.SelectedNode != null) ? m_Folders.SelectedNode : m_Folders.Nodes[0];
				FileName = (string)folder.Tag + Path.DirectorySeparatorChar + m_Name.Text;
			}
		}
	}
}

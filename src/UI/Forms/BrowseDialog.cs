/*
 * Lets the user pick a folder, or a file when select_file is set, on the SFTP server. The tree
 * starts at / and reads each folder's children from the client the first time it is expanded;
 * it opens down to start_path. OK is enabled only while a node of the kind asked for is selected.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using PriraTor.Connectors.Sftp.Library;
using PriraTor.Connectors.Sftp.Library.Models;

namespace PriraTor.Connectors.Sftp.UI.Forms
{
    public class BrowseDialog : Form
    {
        #region Members

        private readonly ISftpClient _client;
        private readonly bool _selectFile;
        private readonly TreeView _tree;
        private readonly Button _okButton;
        private string _nodePath;

        #endregion

        #region Constructor

        public BrowseDialog(ISftpClient client, string start_path, bool select_file)
        {
            _client = client;
            _selectFile = select_file;

            Text = select_file ? "Select a File" : "Select a Folder";
            Width = 400;
            Height = 500;

            _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            _tree.BeforeExpand += (sender, e) => LoadChildren(e.Node);
            _tree.AfterSelect += (sender, e) => _okButton.Enabled = IsSelectable(e.Node);
            _tree.NodeMouseDoubleClick += (sender, e) => { if (_okButton.Enabled) _okButton.PerformClick(); };

            _okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Enabled = false };
            var cancel_button = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            buttons.Controls.Add(cancel_button);
            buttons.Controls.Add(_okButton);

            Controls.Add(_tree);
            Controls.Add(buttons);
            AcceptButton = _okButton;
            CancelButton = cancel_button;

            var root = AddNode(_tree.Nodes, new FtpNode { Name = "/", Path = "/", IsDirectory = true });
            OpenPath(root, start_path);
            Shown += (sender, e) => _tree.SelectedNode?.EnsureVisible();
            // Kept on closing, as the tree loses its selection when the window goes.
            FormClosing += (sender, e) => _nodePath = (_tree.SelectedNode?.Tag as FtpNode)?.Path;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The remote path of the selected folder or file.
        /// </summary>
        public string NodePath => _nodePath;

        #endregion

        #region Non-Public Methods

        private bool IsSelectable(TreeNode tree_node)
        {
            var node = tree_node?.Tag as FtpNode;
            return node != null && node.IsDirectory != _selectFile;
        }

        private TreeNode AddNode(TreeNodeCollection nodes, FtpNode node)
        {
            var tree_node = nodes.Add(node.Path, node.Name);
            tree_node.Tag = node;
            if (node.IsDirectory)
            {
                // A placeholder, so the node can be expanded before its children are read.
                tree_node.Nodes.Add("");
            }
            return tree_node;
        }

        private void LoadChildren(TreeNode tree_node)
        {
            if (tree_node.Nodes.Count != 1 || tree_node.Nodes[0].Tag != null)
            {
                return;
            }
            tree_node.Nodes.Clear();

            var result = _client.GetFolderChildren(((FtpNode)tree_node.Tag).Path);
            if (!result.Success)
            {
                _client.LogMessage(Sdk.Core.LogLevel.Warning, $"Unable to list folder {tree_node.Name}: {result.ErrorMessage}");
                return;
            }
            foreach (var node in result.Value.Where(x => x.IsDirectory || _selectFile).OrderBy(x => !x.IsDirectory).ThenBy(x => x.Name))
            {
                AddNode(tree_node.Nodes, node);
            }
        }

        /// <summary>
        /// Expands the tree from the root down along the path and selects the deepest node found.
        /// </summary>
        private void OpenPath(TreeNode root, string path)
        {
            var tree_node = root;
            foreach (var name in (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                tree_node.Expand();
                var child = tree_node.Nodes.Cast<TreeNode>().FirstOrDefault(x => x.Text == name);
                if (child == null)
                {
                    break;
                }
                tree_node = child;
            }
            tree_node.Expand();
            _tree.SelectedNode = tree_node;
        }

        #endregion
    }
}

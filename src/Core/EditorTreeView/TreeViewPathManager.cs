using System;
using System.Collections.Generic;
using System.Windows.Controls;
using TokeiLibrary;
using TokeiLibrary.WPF;
using Utilities;
using Utilities.Extension;

namespace TKHashTool.Core.EditorTreeView {
	/// <summary>
	/// Builds a tree of paths in a TkView: FilePath is the root node, RelativePath nests under it on
	/// '\'. Every call is dispatched to the view's thread, so it may come from a worker thread.
	/// </summary>
	public class TreeViewPathManager {
		private readonly TkView _treeView;
		private readonly Dictionary<String, TreeViewItem> _nodes = new Dictionary<String, TreeViewItem>(StringComparer.OrdinalIgnoreCase);

		public TreeViewPathManager(TkView treeView) {
			_treeView = treeView;
		}

		public void AddPath(TkPath path) {
			_treeView.Dispatch(p => {
				String key = path.FilePath;
				ItemsControl parent = _getNode(key, path.FilePath, p);

				foreach (String name in (path.RelativePath ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
					key += "\\" + name;
					parent = _getNode(key, name, parent);
				}
			});
		}

		private TreeViewItem _getNode(String key, String name, ItemsControl parent) {
			TreeViewItem node;

			if (!_nodes.TryGetValue(key, out node)) {
				// A name ending in "_x" is a removed file: it is shown without the suffix, with the
				// ".x" error icon.
				Boolean removed = name.EndsWith("_x", StringComparison.Ordinal);
				String text = removed ? name.Substring(0, name.Length - 2) : name;
				StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };

				if (removed || text.GetExtension() != null)
					header.Children.Add(new Image { Source = HashToolIconProvider.GetIcon(removed ? ".x" : text), Width = 16, Height = 16, Margin = new System.Windows.Thickness(0, 0, 3, 0) });

				header.Children.Add(new TextBlock { Text = text });
				node = new TreeViewItem { Header = header };
				_nodes[key] = node;
				parent.Items.Add(node);
			}

			return node;
		}

		public void ClearAll() {
			_treeView.Dispatch(p => {
				p.Items.Clear();
				_nodes.Clear();
			});
		}

		/// <summary>
		/// The tree keeps no undo history in this tool, so there are no commands to clear.
		/// </summary>
		public void ClearCommands() {
		}

		public void ExpandAll() {
			_treeView.Dispatch(p => {
				foreach (TreeViewItem node in _nodes.Values)
					node.IsExpanded = true;
			});
		}
	}
}

/*
 * Shows the contents of a patch file as an expandable tree. Each change to the path box disables
 * the box and rebuilds the tree on a new thread. The rebuild adds a root node, then every
 * directory in the patch, then the files it adds, then the files it removes, shown with an "_x"
 * suffix. The box is re-enabled through its dispatcher when the rebuild ends, whether it worked or
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using GRF.Core;
using GRF.FileFormats.TkPatchFormat;
using TKHashTool.Core.EditorTreeView;
using TokeiLibrary;
using TokeiLibrary.WPF;
using TokeiLibrary.WPF.Styles;
using Utilities;
using Utilities.Extension;
using ErrorManager;

namespace TKHashTool.WPF {
	/// <summary>
	/// Logique d'interaction pour PatchViewer.xaml
	/// </summary>
	public partial class PatchViewer {
		private TreeViewPathManager _treeViewPathManager;

		public PatchViewer(String file = null) : base("Patch viewer", "internalapp.png", SizeToContent.Manual, ResizeMode.CanResize) {
			InitializeComponent();

			_loadUI();

			if (file != null)
				if (File.Exists(file))
					_tbTkPatchObjPath.Text = file;
		}

		private void _loadUI() {
			_treeViewPathManager = new TreeViewPathManager(_treeView);
		}

		/// <summary>
		/// Runs on a worker thread. The tree is cleared first, so each load replaces the previous
		/// contents rather than adding to them.
		/// </summary>
		private void _load(String fileName) {
			try {
				_treeViewPathManager.ClearAll();
				_treeViewPathManager.ClearCommands();

				TkPatch patch = new TkPatch(fileName);
				List<TkPatchEntry> entries = patch.Table.ToList();

				_treeViewPathManager.AddPath(new TkPath {FilePath = "RO Folder", RelativePath = ""});

				// Each entry's parent directory is added once, in sorted order, e.g.
				// "data\\texture\\a.bmp" gives "data\\texture".
				List<String> paths = entries.Select(p => Path.GetDirectoryName(p.TkPath.GetFullPath())).Distinct().
					OrderBy(p => p).ToList();

				foreach (String str in paths) {
					_treeViewPathManager.AddPath(new TkPath {FilePath = "RO Folder", RelativePath = str});
				}

				foreach (String str in entries.Where(p => !p.Flags.HasFlags(EntryType.RemoveFile)).Select(
					p => p.TkPath.GetFullPath()).OrderBy(p => p).Where(p => !String.IsNullOrEmpty(p))) {
					// Every '?' in the entry path becomes a backslash before the path is added;
					// empty paths are skipped.
					_treeViewPathManager.AddPath(new TkPath {FilePath = "RO Folder", RelativePath = str.Replace("?", "\\")});
				}

				foreach (String str in entries.Where(p => p.Flags.HasFlags(EntryType.RemoveFile)).Select(
					p => p.TkPath.GetFullPath()).OrderBy(p => p).Where(p => !String.IsNullOrEmpty(p))) {
					// Removed files are shown under their own path with "_x" appended, e.g.
					// "data\\a.txt" becomes "data\\a.txt_x".
					_treeViewPathManager.AddPath(new TkPath {FilePath = "RO Folder", RelativePath = str.Replace("?", "\\") + "_x"});
				}

				_treeViewPathManager.ExpandAll();
			}
			catch (Exception e) {
				ErrorHandler.HandleException(e);
			}
			finally {
				// Dispatch is needed because this runs on the worker thread and the text box
				// belongs to the UI thread.
				_tbTkPatchObjPath.Dispatch(p => p.IsEnabled = true);
			}
		}

		private void _tbTkPatchObjPath_TextChanged(Object sender, EventArgs e) {
			// The box stays disabled until the load finishes, and the text is read here on the UI
			// thread before the worker thread starts.
			_tbTkPatchObjPath.IsEnabled = false;
			String text = _tbTkPatchObjPath.Text;
			new Thread(() => _load(text)).Start();
		}
	}
}

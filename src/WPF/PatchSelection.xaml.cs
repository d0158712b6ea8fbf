/*
 * Applies the patch file named in the text box on a background thread. Progress is shown on the
 * form's progress bar, and both failures and completion are reported through ErrorHandler. A link
 * also opens the same file in a PatchViewer.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GrfToWpfBridge;
using GrfToWpfBridge.Application;
using GRF.FileFormats.TkPatchFormat;
using GRF.Threading;
using TokeiLibrary;
using TokeiLibrary.WPF;
using Utilities;
using ErrorManager;

namespace TKHashTool.WPF {
	/// <summary>
	/// Logique d'interaction pour PatchSelection.xaml
	/// </summary>
	public partial class PatchSelection {
		private readonly AsyncOperation _asyncOperation;

		public PatchSelection() {
			InitializeComponent();

			// Bound to _progressBar, so the patch thread started below reports its progress there.
			_asyncOperation = new AsyncOperation(_progressBar);
		}

		private void _linkShowPatchFile_MouseLeftButtonDown(Object sender, System.Windows.Input.MouseButtonEventArgs e) {
			WindowProvider.Show(new PatchViewer(_tbTkPatchObjPath.Text), _linkShowPatchFile, this.FindParentControl<Window>());
		}

		private void _tbTkPatchObjPath_TextChanged(object sender, EventArgs e) {
		}

		/// <summary>
		/// The file must exist and the program must be able to write to the folder before patching
		/// starts. Building the TkPatch here means a file that fails to parse is caught and
		/// reported before any thread starts. TkPatch.Apply then runs in a GrfThread, and
		/// _patchFinished is called when it ends.
		/// </summary>
		private void _linkStartPatcher_MouseLeftButtonDown(Object sender, System.Windows.Input.MouseButtonEventArgs e) {
			try {
				if (_tbTkPatchObjPath.Text != null && File.Exists(_tbTkPatchObjPath.Text)) {
					TkPatch patch = new TkPatch(_tbTkPatchObjPath.Text);

					if (Methods.CanWriteTo() && Methods.HasWriteAccessToFolder()) {
						_asyncOperation.SetAndRunOperation(new GrfThread(() => TkPatch.Apply(patch), patch), _patchFinished);
					}
					else {
						ErrorHandler.HandleException("The patch module cannot write to the current directory. Try to run the application with administrator privileges (right-click > Run as administrator).");
					}
				}
				else {
					ErrorHandler.HandleException("The patch file has not been found.");
				}
			}
			catch (Exception ex) {
				ErrorHandler.HandleException(ex);
			}
		}

		private void _patchFinished(Object state) {
			// ErrorLevel.NotSpecified is passed so the message is shown as a plain notice.
			ErrorHandler.HandleException("\r\n\r\nPatching completed!", ErrorLevel.NotSpecified);
		}
	}
}

/*
 * Each click loads the master and user reports again from the two path boxes, then either lists
 * the issues found by comparing them or opens a view of both headers next to the link.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ErrorManager;
using TKHashTool.Core;
using TKHashTool.Core.FileFormats;
using TokeiLibrary;
using TokeiLibrary.WPF;

namespace TKHashTool.WPF {
	/// <summary>
	/// Compares a user's scan report with the master report.
	/// </summary>
	public partial class CompareSelection {
		public CompareSelection() {
			InitializeComponent();
		}

		private void _linkCompare_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e) {
			try {
				// IsChecked counts as true only when checked; null is false. If either report
				// fails to load, a warning is raised and the list keeps its previous items.
				_listViewIssues.ItemsSource = HashObjectComparer.GetIssues(new HashObject(_tbMasterPath.Text), new HashObject(_tbUserPath.Text), _cbUseExactPath.IsChecked == true);
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}

		private void _linkShowHeaders_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e) {
			try {
				FileHeadersView view = new FileHeadersView();
				view.Set(new HashObject(_tbMasterPath.Text), new HashObject(_tbUserPath.Text), _tbMasterPath.Text, _tbUserPath.Text);
				WindowProvider.Show(view, _linkShowHeaders, this.FindParentControl<Window>());
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}
	}
}

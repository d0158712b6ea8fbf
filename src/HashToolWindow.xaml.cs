/*
 * Runs one window in two modes, chosen by an "IsUserMode" entry embedded between marker bytes in
 * the running executable's own file. In master mode the user picks an explore method, hash
 * algorithm, flags and exclusion list, which UI handlers write straight into the static
 * HashToolConfiguration. _generateTool then copies those values into the settings block of a
 * packer executable and saves the result as a new client tool. In client mode the first three tabs
 * are hidden, the embedded values are loaded into the controls, and a scan may start at once.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ErrorManager;
using GRF.IO;
using GRF.Threading;
using TKHashTool.ApplicationConfiguration;
using TKHashTool.Core;
using TKHashTool.Core.FileFormats;
using TKHashTool.WPF;
using TokeiLibrary;
using TokeiLibrary.WPF;
using TokeiLibrary.WPF.Styles;
using Utilities.Services;

namespace TKHashTool {
	/// <summary>
	/// Logique d'interaction pour HashToolWindow.xaml
	/// </summary>
	public partial class HashToolWindow : TkWindow, IProgress {
		public HashToolWindow() : base("Hash Tool", "internalapp.png", SizeToContent.Manual, ResizeMode.CanResize) {
			// Runs before InitializeComponent, so the controls do not exist yet; with firstLoad
			// true it only sets IsUserMode and returns before touching any control.
			_loadSettings(true);
			InitializeComponent();
			WindowStartupLocation = WindowStartupLocation.CenterScreen;

			Cursor = Cursors.Arrow;

			_cbComparisonAlgorithm.ItemsSource = HashToolConfiguration.Hashes;
			// Must precede the second _loadSettings call, so the change handlers are already
			// attached when client values are pushed into the controls and they write those values
			// back into the configuration.
			_loadGeneralUI();
			_loadSettings(false);
		}

		/// <summary>
		/// The body is empty and the base implementation is not called, so the base window's key
		/// handling does not run here.
		/// </summary>
		protected override void GRFEditorWindowKeyDown(object sender, KeyEventArgs e) {
		}

		private void _loadGeneralUI() {
			// Configuration

			ShowInTaskbar = true;

			_rbAllFiles.IsChecked = HashToolConfiguration.HashExploreMode == HashExploreMethod.ByUsingEverything;
			_rbSpecificFiles.IsChecked = HashToolConfiguration.HashExploreMode == HashExploreMethod.ByUsingFixedPaths;
			_rbConfigData.IsChecked = HashToolConfiguration.HashExploreMode == HashExploreMethod.ByUsingDataIni;

			_tbConfigFile.Text = HashToolConfiguration.ExtraConfigFile;
			_tbSpecificFiles.Text = HashToolConfiguration.ExtraSpecificFiles;

			_rbAllFiles.Checked += delegate { HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingEverything; };
			_rbSpecificFiles.Checked += delegate { HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingFixedPaths; };
			_rbConfigData.Checked += delegate { HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingDataIni; };
			_cbComparisonAlgorithm.SelectionChanged += delegate { HashToolConfiguration.Hash = _cbComparisonAlgorithm.SelectedItem as Utilities.Hash.IHash; };

			_cbMoreThanOnce.IsChecked = HashToolConfiguration.CanBeHashedMoreThanOnce;
			_cbStartHashing.IsChecked = HashToolConfiguration.StartHashing;

			_cbMoreThanOnce.Checked += delegate { HashToolConfiguration.CanBeHashedMoreThanOnce = true; };
			_cbMoreThanOnce.Unchecked += delegate { HashToolConfiguration.CanBeHashedMoreThanOnce = false; };
			_cbStartHashing.Checked += delegate { HashToolConfiguration.StartHashing = true; };
			_cbStartHashing.Unchecked += delegate { HashToolConfiguration.StartHashing = false; };

			_tbConfigFile.TextChanged += delegate { HashToolConfiguration.ExtraConfigFile = _tbConfigFile.Text; };
			_tbSpecificFiles.TextChanged += delegate { HashToolConfiguration.ExtraSpecificFiles = _tbSpecificFiles.Text; };

			_tbIntro.Text =
				"This tool takes a snapshot of your Ragnarok folder by hashing each file. Its primary use is to help users identity outdated files." + Environment.NewLine + Environment.NewLine + Environment.NewLine +
				"Created by : Velrirex" + Environment.NewLine +
				"HashTool Public Version : " + HashToolConfiguration.PublicVersion + Environment.NewLine +
				"HashTool Assembly Version : " + HashToolConfiguration.RealVersion;

		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			// Shutdown is called before base.OnClosing, so closing this window also ends the
			// application.
			ApplicationManager.Shutdown();
			base.OnClosing(e);
		}

		private void _loadSettings(bool firstLoad) {
			// Reads the bytes of this process's own executable. The ".vshost" suffix is removed so
			// a hosted debug run reads the real exe rather than the host process.
			String exe = Process.GetCurrentProcess().MainModule.FileName.Replace(".vshost", "");
			Byte[] editable = File.ReadAllBytes(exe);

			// The block between the start and end markers holds one line per key. GetLineString
			// fetches a value, and Parse throws if a key is missing or malformed.
			Byte[] clientData = ResourceEditor.GetSubData(editable, HashToolConfiguration.HashToolStartSettings, HashToolConfiguration.HashToolEndSettings);

			HashToolConfiguration.IsUserMode = Boolean.Parse(ResourceEditor.GetLineString(clientData, "IsUserMode"));

			if (firstLoad)
				return;


			// Fires the SelectionChanged handler, so HashToolConfiguration.Hash defaults to the
			// first algorithm before any client value replaces it.
			_cbComparisonAlgorithm.SelectedIndex = 0;

			if (HashToolConfiguration.IsUserMode) {
				Title += " - Client";
				((UIElement) _tabControl.Items[0]).Visibility = Visibility.Collapsed;
				((UIElement) _tabControl.Items[1]).Visibility = Visibility.Collapsed;
				((UIElement) _tabControl.Items[2]).Visibility = Visibility.Collapsed;

				// Index 3 is the fourth tab, the only one left visible after the first three are
				// collapsed.
				_tabControl.SelectedIndex = 3;

				// Reads back the byte that _generateTool wrote. For example, "1" becomes
				// (HashExploreMethod)1, and Byte.Parse throws on anything outside 0 to 255.
				HashToolConfiguration.HashExploreMode = (HashExploreMethod) Byte.Parse(ResourceEditor.GetLineString(clientData, "ExploreMethod"));
				// HashType is a plain index into Hashes, written from the master's combo box, so
				// the order of Hashes must match between the master and the client it built.
				HashToolConfiguration.Hash = HashToolConfiguration.Hashes[Int32.Parse(ResourceEditor.GetLineString(clientData, "HashType"))];
				HashToolConfiguration.CanBeHashedMoreThanOnce = Boolean.Parse(ResourceEditor.GetLineString(clientData, "CanBeHashedMoreThanOnce"));
				HashToolConfiguration.StartHashing = Boolean.Parse(ResourceEditor.GetLineString(clientData, "StartsHashingAfterLoad"));
				HashToolConfiguration.ExclusionList = ResourceEditor.GetLineString(clientData, "ExclusionList");
				HashToolConfiguration.FileSizeLimit = UInt64.Parse(ResourceEditor.GetLineString(clientData, "FileSizeLimit"));

				// Setting SelectedItem raises SelectionChanged, which stores the same object back
				// into HashToolConfiguration.Hash.
				_cbComparisonAlgorithm.SelectedItem = HashToolConfiguration.Hash;

				_cbMoreThanOnce.IsChecked = HashToolConfiguration.CanBeHashedMoreThanOnce;
				_cbStartHashing.IsChecked = HashToolConfiguration.StartHashing;

				// Only the two modes that need a path list restore the "Extra" text;
				// ByUsingEverything ignores it.
				switch (HashToolConfiguration.HashExploreMode) {
					case HashExploreMethod.ByUsingEverything:
						_rbAllFiles.IsChecked = true;
						break;
					case HashExploreMethod.ByUsingDataIni:
						_rbConfigData.IsChecked = true;
						_tbConfigFile.Text = ResourceEditor.GetLineString(clientData, "Extra");
						break;
					case HashExploreMethod.ByUsingFixedPaths:
						_rbSpecificFiles.IsChecked = true;
						_tbSpecificFiles.Text = ResourceEditor.GetLineString(clientData, "Extra");
						break;
				}

				// Runs only after every setting above is in place, so the scan sees the client's
				// final configuration.
				if (HashToolConfiguration.StartHashing) {
					_scanTkHo.Scan();
				}
			}
			else {
				Title += " - Master";
			}
		}

		private void _buttonCancel_Click(object sender, RoutedEventArgs e) {
			Close();
		}

		private void _generateTool() {
			try {
				var extra = "";
				// The packer sits beside the exe, whatever the working directory; a missing file
				// ends in the warning handler below.
				var clientData = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_hashTool_clientPacker.exe"));
				// The packer carries the same marker-delimited settings block that _loadSettings
				// reads, so a value written here is what the generated client later parses.
				Byte[] subData = ResourceEditor.GetSubData(clientData, HashToolConfiguration.HashToolStartSettings, HashToolConfiguration.HashToolEndSettings);

				switch (HashToolConfiguration.HashExploreMode) {
					case HashExploreMethod.ByUsingDataIni:
						// "Extra" holds the config file or the fixed path list, cleaned by
						// CleanStringToString. For ByUsingEverything it stays empty.
						extra = HashToolConfiguration.CleanStringToString(HashToolConfiguration.ExtraConfigFile);
						break;
					case HashExploreMethod.ByUsingFixedPaths:
						extra = HashToolConfiguration.CleanStringToString(HashToolConfiguration.ExtraSpecificFiles);
						break;
				}

				// Forces the generated copy into client mode. Booleans are written with
				// ToString(), giving "True" or "False", which Boolean.Parse accepts on load.
				ResourceEditor.SetString("IsUserMode", subData, "True");
				ResourceEditor.SetString("ExploreMethod", subData, ((Byte) HashToolConfiguration.HashExploreMode).ToString(CultureInfo.InvariantCulture));
				ResourceEditor.SetString("HashType", subData, _cbComparisonAlgorithm.SelectedIndex.ToString(CultureInfo.InvariantCulture));
				ResourceEditor.SetString("CanBeHashedMoreThanOnce", subData, HashToolConfiguration.CanBeHashedMoreThanOnce.ToString());
				ResourceEditor.SetString("StartsHashingAfterLoad", subData, HashToolConfiguration.StartHashing.ToString());
				ResourceEditor.SetString("ExclusionList", subData, HashToolConfiguration.CleanStringToString(HashToolConfiguration.ExclusionList));
				ResourceEditor.SetString("Extra", subData, extra);

				// The edited block is written back into the packer bytes at the start marker, and
				// those bytes become the output file.
				ResourceEditor.SetSubData(clientData, HashToolConfiguration.HashToolStartSettings, subData);

				// The timestamp makes each output name unique, e.g. "Hash
				// Tool_2020-01-02-15-04-05.exe"; "HH" is the 24-hour clock.
				var name = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
				var path = GrfPath.Combine(HashToolConfiguration.RoamingDirectory, String.Format("Output\\Hash Tool_{0}.exe", name));
				// Creates the Output folder under the roaming directory if needed. OpeningService
				// then shows the new file.
				GrfPath.CreateDirectoryFromFile(path);
				File.WriteAllBytes(path, clientData);
				OpeningService.FilesOrFolders(path);
			}
			catch (Exception err) {
				// Any failure, such as a missing packer, a missing marker or an I/O error, is
				// reported as a warning and no file is written.
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}

		private void _rbAllFiles_Checked(object sender, RoutedEventArgs e) {
			HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingEverything;
			// Null hides both text boxes and the file border. With no path list, the
			// more-than-once option is disabled.
			_setVisible(null);
		}

		/// <summary>
		/// Only one path box is visible at a time. Any non-null element also shows the shared
		/// border and enables _cbMoreThanOnce.
		/// </summary>
		private void _setVisible(UIElement element) {
			_tbConfigFile.Visibility = Visibility.Hidden;
			_tbSpecificFiles.Visibility = Visibility.Hidden;
			_borderFiles.Visibility = Visibility.Hidden;

			if (element != null) {
				element.Visibility = Visibility.Visible;
				_borderFiles.Visibility = Visibility.Visible;
				_cbMoreThanOnce.IsEnabled = true;
			}
			else {
				_cbMoreThanOnce.IsEnabled = false;
			}
		}

		private void _rbSpecificFiles_Checked(object sender, RoutedEventArgs e) {
			HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingFixedPaths;
			_setVisible(_tbSpecificFiles);
		}

		private void _rbConfigData_Checked(object sender, RoutedEventArgs e) {
			HashToolConfiguration.HashExploreMode = HashExploreMethod.ByUsingDataIni;
			_setVisible(_tbConfigFile);
		}

		private void _linkGenerateTool_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			_generateTool();
		}

		private void _linkExclusionList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// Opens on the current exclusion list. The box is made multi-line and held at 200
			// pixels high so longer filter lists scroll.
			var window = new InputDialog("Enter filters here to exclude files. Example : data\\*.rsw, data\\mymap.gnd, etc", "Exclusion list", HashToolConfiguration.ExclusionList, false, false);
			window.Owner = this;
			window.TextBoxInput.AcceptsReturn = true;
			window.TextBoxInput.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			window.TextBoxInput.TextWrapping = TextWrapping.Wrap;
			window.TextBoxInput.Height = 200;
			window.TextBoxInput.MinHeight = 200;
			window.TextBoxInput.MaxHeight = 200;

			WindowProvider.ShowWindow(window, this);

			// Only OK replaces the list; closing the dialog any other way keeps the old filters.
			if (window.Result == MessageBoxResult.OK) {
				HashToolConfiguration.ExclusionList = window.Input;
			}
		}

		#region IProgress Members

		public void CancelOperation() {
			// Only records the request in IsCancelling; IsCancelled stays unchanged.
			IsCancelling = true;
		}

		public Single Progress { get; set; }

		public Boolean IsCancelling {
			get; set;
		}

		public Boolean IsCancelled {
			get; set;
		}

		#endregion
	}
}

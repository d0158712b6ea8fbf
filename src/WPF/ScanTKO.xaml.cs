/*
 * A WPF control that hashes loose files on disk and the entries inside .grf, .rgz and .gpf
 * containers, then saves the results as a .tko scan report. BeginStartScan runs _startScan on a
 * GrfThread and passes it a shared list of hashes. _startScan gathers paths through one of three
 * explore modes, drops duplicates, and hashes loose files and then container entries in parallel,
 * guarding shared state with _hashesLock. While the scan runs, ProgressUpdate events drive
 * _thread_ProgressUpdate, which shows the current file, speed and time left. _scanFinished packs
 * the list into a HashObject and saves it under the roaming Scans folder. Counters are reset at
 * the start of each scan, and the head-directory cache is cleared whenever the working directory
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ErrorManager;
using GRF.Core;
using GrfToWpfBridge.Application;
using GRF.IO;
using GRF.Threading;
using TKHashTool.ApplicationConfiguration;
using TKHashTool.Core.FileFormats;
using Utilities;
using Utilities.Services;
using TokeiLibrary;
using TokeiLibrary.Paths;
using TokeiLibrary.WPF.Styles;
using System.Threading.Tasks;

namespace TKHashTool.WPF {
	using Utilities.Extension;

	/// <summary>
	/// Lógica de interacción para ScanTKO.xaml
	/// </summary>
	public partial class ScanTkHo : UserControl, IProgress {
		/// <summary>
		/// Weight of the newest sample in the moving average of speed: with 0.05, each progress
		/// event moves _averageSpeed 5% toward the latest sample.
		/// </summary>
		private const double _smoothingFactor = 0.05f;
		/// <summary>
		/// Guards the hashes list and the counters _currentSizeProcessed and _numOfFilesProcessed
		/// while the Parallel.For loops in _startScan write to them.
		/// </summary>
		private readonly object _hashesLock = new object();
		/// <summary>
		/// Compiled regexes keyed by their lower-cased pattern, shared by _exclude and _addFiles so
		/// each wildcard is built once for the life of the control.
		/// </summary>
		private readonly Dictionary<string, Regex> _regexes = new Dictionary<string, Regex>();
		/// <summary>
		/// Memo from a full path to that path with HeadDirectory removed; it is locked because
		/// parallel hashing calls _removeHeadDirectory, and it is cleared when the working
		/// directory changes.
		/// </summary>
		private readonly Dictionary<string, string> _removedHeadDirectories = new Dictionary<string, string>();

		private readonly AsyncOperation _asyncOperation;

		private double _averageSpeed;
		private ulong _currentSizeProcessed;
		private string _currentFile = "";
		private string _headDirectory;
		private string _latestReport;
		/// <summary>
		/// Cycles through 0, 1 and 2, so the speed and time-left labels refresh on every third
		/// progress event.
		/// </summary>
		private int _refreshCounter;
		private int _numOfFilesProcessed;
		private int _numberOfFiles;
		/// <summary>
		/// Value of _currentSizeProcessed at the previous progress event; the difference gives the
		/// bytes hashed since then.
		/// </summary>
		private ulong _oldCurrentSizeProcessed;
		/// <summary>
		/// Total bytes expected, raised while paths are gathered and lowered when
		/// _removeIdenticalPaths drops duplicates; it is the base for the time-left estimate.
		/// </summary>
		private ulong _overallSize;
		private GrfThread _thread;

		public ScanTkHo() {
			this.InitializeComponent();
			_asyncOperation = new AsyncOperation(_progressBar);

			// In user mode the working-directory link is hidden, so only a non-user mode can
			// change where scans look.
			if (HashToolConfiguration.IsUserMode)
				_linkWorkingDirectory.Visibility = Visibility.Collapsed;
			else
				_updateWorkingLink();
		}

		/// <summary>
		/// Writes the working directory, passed through CutFileName(60), into the link text.
		/// </summary>
		private void _updateWorkingLink() {
			_linkWorkingDirectory.Dispatch(p => p.ContentLink = "Change working directory... (" + HashToolConfiguration.WorkingDirectory.CutFileName(60) + ")");
		}


		/// <summary>
		/// Set true when a scan starts and false only when every path was handled without a cancel;
		/// an error or a cancel leaves it true, and its value is copied into the saved report.
		/// </summary>
		public bool IsPartial {
			get;
			set;
		}

		/// <summary>
		/// Built lazily as the working directory plus a trailing backslash; setting it to null
		/// makes the next read rebuild it. It is the prefix removed from paths stored in the
		/// report.
		/// </summary>
		public string HeadDirectory {
			get { return _headDirectory ?? (_headDirectory = HashToolConfiguration.WorkingDirectory + @"\"); }
			set { _headDirectory = value; }
		}

		#region IProgress Members

		/// <summary>
		/// Caps progress at 99.9, so this setter cannot report completion; only the finally block
		/// of _startScan sets exactly 100. For example, 120 of 120 files gives 100, which is stored
		/// as 99.9.
		/// </summary>
		public float ProgressRestrained {
			set {
				Progress = value >= 100 ? 99.9f : value;
			}
		}

		/// <summary>
		/// Only raises the flag: hashing loops return early, gathering steps throw
		/// OperationCanceledException, and _startScan turns the cancel into a partial result.
		/// </summary>
		public void CancelOperation() {
			IsCancelling = true;
		}

		public float Progress {
			get;
			set;
		}

		public bool IsCancelling {
			get;
			set;
		}

		public bool IsCancelled {
			get;
			set;
		}

		#endregion

		/// <summary>
		/// The hashes list is captured by the _startScan closure and also handed to GrfThread;
		/// _scanFinished reads a list of the same type from its state argument.
		/// </summary>
		public void BeginStartScan() {
			try {
				List<Tuple<TkPath, byte[]>> hashes = new List<Tuple<TkPath, byte[]>>();

				// A second scan is refused while one is running, and the user gets a message
				// instead.
				if (_asyncOperation.IsRunning) {
					ErrorHandler.HandleException("An opration is currently running, wait for it to finish or cancel it.", ErrorLevel.NotSpecified);
					return;
				}

				_thread = new GrfThread(() => _startScan(hashes), this, 100, hashes, false, false);
				// Subscribed for each scan and removed in _scanFinished, so handlers do not pile
				// up across runs.
				_thread.ProgressUpdate += _thread_ProgressUpdate;
				_asyncOperation.SetAndRunOperation(_thread, _scanFinished);
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}

		/// <summary>
		/// Only these three extensions count as containers; a path with no extension gives null
		/// here and is treated as a plain file.
		/// </summary>
		private bool _isContainer(string file) {
			return file.GetExtension() != null && (file.GetExtension() == ".grf" || file.GetExtension() == ".rgz" || file.GetExtension() == ".gpf");
		}

		private void _startScan(ICollection<Tuple<TkPath, byte[]>> hashes) {
			List<GrfHolder> grfs = new List<GrfHolder>();

			try {
				Progress = -1;
				IsCancelling = false;
				IsCancelled = false;

				// The counters are fields reused across scans, so they must be cleared before any
				// path gathering adds to _overallSize.
				_numOfFilesProcessed = 0;
				_numberOfFiles = 0;
				_currentFile = "";
				_averageSpeed = 0;
				_overallSize = 0;
				_currentSizeProcessed = 0;
				_oldCurrentSizeProcessed = 0;
				_refreshCounter = 0;

				// Set before anything can fail, so every early exit leaves the result marked
				// partial.
				IsPartial = true;
				// Opens every container it meets and adds it to grfs, so the finally block below
				// can close them whatever happens.
				List<TkPath> paths = _getPaths(grfs);

				Dictionary<string, GrfHolder> grfsDi = new Dictionary<string, GrfHolder>();

				// The dictionary is keyed by file name, so a container loaded more than once keeps
				// only its last GrfHolder, the earlier ones being closed; grfs is then rebuilt from
				// these unique holders.
				foreach (GrfHolder p in grfs) {
					if (grfsDi.ContainsKey(p.FileName))
						grfsDi[p.FileName].Close();

					grfsDi[p.FileName] = p;
				}

				grfs = grfsDi.Values.ToList();

				// Runs after containers are made unique, because it looks containers up in grfs by
				// file name.
				_removeIdenticalPaths(paths, grfs);

				_numberOfFiles = paths.Count;

				// Look for system files

				var systemFiles = paths.Where(p => p.RelativePath == null).Select(p => p.FilePath).ToList();
				// System files are hashed in parallel, so every write to hashes and to the shared
				// counters goes through _hashesLock; _currentFile is written without the lock and
				// is only used for display.
				Parallel.For(0, systemFiles.Count, i => {
					// A cancel only ends this iteration; the remaining iterations see the same
					// flag and return at once.
					if (IsCancelling) {
						return;
					}

					var file = systemFiles[i];
					_currentFile = file;

					try {
						// Files over FileSizeLimit get the Error hash without being read. Only
						// successful hashes add to the processed size and file count.
						ulong fileSize = (ulong)new FileInfo(file).Length;

						if (fileSize > HashToolConfiguration.FileSizeLimit) {
							lock (_hashesLock) {
								hashes.Add(new Tuple<TkPath, byte[]>(new TkPath { FilePath = _removeHeadDirectory(file) }, HashToolConfiguration.Hash.Error));
							}
						}
						else {
							// The whole file is read into memory and hashed outside the lock, so
							// several files are hashed at once and the lock is held only for the
							// list and counter updates.
							var hash = new Tuple<TkPath, byte[]>(new TkPath { FilePath = _removeHeadDirectory(file) }, HashToolConfiguration.Hash.ComputeByteHash(File.ReadAllBytes(file)));

							lock (_hashesLock) {
								hashes.Add(hash);
								_currentSizeProcessed += fileSize;
								_numOfFilesProcessed++;
							}
						}
					}
					catch {
						lock (_hashesLock) {
							hashes.Add(new Tuple<TkPath, byte[]>(new TkPath { FilePath = _removeHeadDirectory(file) }, HashToolConfiguration.Hash.Error));
						}
					}

					// Worked example: 30 of 120 files processed gives 30 / 120 × 100 = 25.
					ProgressRestrained = (float)_numOfFilesProcessed / _numberOfFiles * 100;
				});

				// Look for GRFs file
				foreach (GrfHolder grf in grfs) {
					try {
						// Picks the paths whose FilePath is this container's file name and fetches
						// their FileEntry objects from its file table.
						var grfEntries = paths.Where(p => p.FilePath == grf.FileName).Select(p => grf.FileTable[p.RelativePath]).ToList();
						// The '?' separates the container from the entry only in the on-screen
						// text; the report stores the container path and the entry path in
						// separate fields.
						string headerPreloaded = _removeHeadDirectory(grf.FileName) + "?";
						string header = _removeHeadDirectory(grf.FileName);

						Parallel.For(0, grfEntries.Count, i => {
							if (IsCancelling) {
								return;
							}

							FileEntry entry = grfEntries[i];
							_currentFile = headerPreloaded + entry.RelativePath;

							try {
								var size = (ulong)entry.NewSizeDecompressed;

								// Entries over the size limit or carrying the GrfEditorCrypted
								// flag get the Error hash instead of being decompressed.
								if (size > HashToolConfiguration.FileSizeLimit || (entry.Flags & EntryType.GrfEditorCrypted) == EntryType.GrfEditorCrypted) {
									lock (_hashesLock) {
										hashes.Add(new Tuple<TkPath, byte[]>(new TkPath { FilePath = header, RelativePath = entry.RelativePath}, HashToolConfiguration.Hash.Error));
									}
								}
								else {
									var hash = new Tuple<TkPath, byte[]>(
										new TkPath {
											FilePath = header,
											RelativePath = entry.RelativePath
										}, HashToolConfiguration.Hash.ComputeByteHash(grf.GetDecompressedData(entry)));

									lock (_hashesLock) {
										hashes.Add(hash);
										_currentSizeProcessed += size;
										_numOfFilesProcessed++;
									}
								}
							}
							catch {
								lock (_hashesLock) {
									hashes.Add(new Tuple<TkPath, byte[]>(new TkPath { FilePath = header, RelativePath = entry.RelativePath }, HashToolConfiguration.Hash.Error));
								}
							}

							ProgressRestrained = (float)_numOfFilesProcessed / _numberOfFiles * 100;
						});
					}
					finally {
						// Each container is closed once its entries are done, even if its loop
						// throws.
						grf.Close();
					}
				}

				if (IsCancelling) {
					// Turns a cancel seen during hashing into the same exception the gathering
					// steps throw, so one catch handles both.
					throw new OperationCanceledException();
				}

				IsPartial = false;
			}
			catch (OperationCanceledException) {
				// An OperationCanceledException that was not caused by the cancel flag is ignored
				// and leaves IsCancelled unset.
				if (IsCancelling) {
					IsPartial = true;
					IsCancelled = true;
				}
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
			finally {
				// Containers that a cancel or an error left unhashed are closed too.
				grfs.ForEach(p => p.Close());

				// Flags are cleared for the next scan; the outcome of a cancel survives only in
				// IsPartial.
				IsCancelled = false;
				IsCancelling = false;
				Progress = 100;
			}
		}

		/// <summary>
		/// Two passes. The first drops later copies of a TkPath equal to an earlier one, as
		/// Dictionary compares TkPath keys. The second, unless repeated hashing is allowed or the
		/// mode is ByUsingEverything, drops later paths whose relative name was already seen. Each
		/// removal subtracts that item's size from _overallSize, the same way gathering added it.
		/// </summary>
		private void _removeIdenticalPaths(IList<TkPath> paths, List<GrfHolder> grfs) {
			var pathDi = new Dictionary<string, int>();
			var di = new Dictionary<TkPath, int>();

			for (int i = 0; i < paths.Count; i++) {
				var tkpath = paths[i];

				if (di.ContainsKey(tkpath)) {
					// Removing the item shifts the next element into slot i, so the index steps
					// back to check that element too.
					paths.RemoveAt(i--);

					if (tkpath.RelativePath == null) {
						// Loose files were counted by their length on disk and entries by their
						// decompressed size, so each is subtracted the same way.
						_overallSize -= (ulong)new FileInfo(tkpath.FilePath).Length;
					}
					else {
						// First finds the container that owns this entry; the holders in grfs are
						// unique per file name by this point.
						var target = grfs.First(p => p.FileName == tkpath.FilePath);
						_overallSize -= (ulong)target.FileTable[tkpath.RelativePath].NewSizeDecompressed;
					}
				}
				else {
					di.Add(tkpath, 0);
				}
			}

			// This step CAN be ignored by Users, so they can hash files many times :)
			if (!HashToolConfiguration.CanBeHashedMoreThanOnce && HashToolConfiguration.HashExploreMode != HashExploreMethod.ByUsingEverything) {
				pathDi.Clear();

				for (int i = 0; i < paths.Count; i++) {
					var tkpath = paths[i];
					// The key is the entry path for container entries and the head-relative path
					// for loose files, so a loose file and a container entry with the same
					// relative name collide, and the one listed first is kept.
					var path = tkpath.RelativePath ?? _removeHeadDirectory(tkpath.FilePath);

					if (pathDi.ContainsKey(path)) {
						paths.RemoveAt(i--);

						if (tkpath.RelativePath == null) {
							_overallSize -= (ulong)new FileInfo(tkpath.FilePath).Length;
						}
						else {
							var target = grfs.First(p => p.FileName == tkpath.FilePath);
							_overallSize -= (ulong)target.FileTable[tkpath.RelativePath].NewSizeDecompressed;
						}
					}
					else {
						pathDi.Add(path, 0);
					}
				}
			}
		}

		/// <summary>
		/// The progress bar shows an indeterminate state while paths are gathered; a mode not
		/// handled by the switch yields an empty list.
		/// </summary>
		private List<TkPath> _getPaths(List<GrfHolder> grfs) {
			_progressBar.Progress = 0;
			_progressBar.Display = "Scanning GRFs...";
			_progressBar.IsIndeterminate = true;

			List<TkPath> files = new List<TkPath>();

			switch (HashToolConfiguration.HashExploreMode) {
				case HashExploreMethod.ByUsingDataIni:
					files = _getPathsForConfigFile(grfs);
					break;
				case HashExploreMethod.ByUsingEverything:
					files = _getPathsForUsingEverything(grfs);
					break;
				case HashExploreMethod.ByUsingFixedPaths:
					files = _getPathsForFixedPaths(grfs);
					break;
			}

			_progressBar.IsIndeterminate = false;
			return files;
		}

		/// <summary>
		/// Each entry of ExtraSpecificFiles becomes a TkPath, and one processedFiles list is shared
		/// by all entries, so a name found through an earlier entry is skipped for later ones
		/// unless repeated hashing is allowed.
		/// </summary>
		private List<TkPath> _getPathsForFixedPaths(List<GrfHolder> grfs) {
			List<TkPath> paths = HashToolConfiguration.CleanString(HashToolConfiguration.ExtraSpecificFiles).Select(p => new TkPath(p)).ToList();
			List<TkPath> filesToAdd = new List<TkPath>();

			foreach (TkPath path in paths) {
				// A null processedFiles tells the helpers to skip name-based deduplication.
				_addFiles(path, filesToAdd, HashToolConfiguration.CanBeHashedMoreThanOnce ? null : new List<string>(), grfs);
			}

			return filesToAdd;
		}

		/// <summary>
		/// Three cases: a physical path with wildcards is searched recursively below its folder
		/// under HeadDirectory; a plain physical path that survives exclusion is treated as a
		/// container or as a file or directory; a TkPath with a RelativePath treats FilePath as a
		/// pattern for containers under the working directory and RelativePath as a wildcard over
		/// entry names.
		/// </summary>
		private void _addFiles(TkPath path, List<TkPath> paths, List<string> processedFiles, List<GrfHolder> grfs) {
			// It should be a physical file
			if (path.RelativePath == null) {
				// Wildcard
				if (path.FilePath.Contains("*") || path.FilePath.Contains("?")) {
					// For example, "data\*.txt" searches HeadDirectory + "data" recursively for
					// "*.txt"; "*" has an empty folder part and searches HeadDirectory itself. A
					// missing folder adds nothing.
					if (Directory.Exists(Path.Combine(HeadDirectory, Path.GetDirectoryName(path.FilePath)))) {
						var fullPaths = _exclude(Directory.GetFiles(Path.Combine(HeadDirectory, Path.GetDirectoryName(path.FilePath)), Path.GetFileName(path.FilePath), SearchOption.AllDirectories)).ToList();
						_addNonContainerFiles(fullPaths.Where(p => !_isContainer(p)), paths, processedFiles);
						_addContainerFiles(fullPaths.Where(_isContainer), paths, processedFiles, grfs);
						return;
					}
				}
				else {
					// An excluded path leaves a count of 0, so nothing is added.
					var fullPath = _exclude(new[] { path.FilePath });

					if (fullPath.Count > 0) {
						if (_isContainer(path.FilePath)) {
							_addContainerFiles(path.FilePath, paths, processedFiles, grfs);
						}
						else {
							_addNonContainerFiles(path.FilePath, paths, processedFiles);
						}

						return;
					}
				}
			}
			else {
				// Matching containers are opened and added to grfs, so _startScan later hashes
				// their entries and closes them.
				var containers = _exclude(Directory.GetFiles(HashToolConfiguration.WorkingDirectory, path.FilePath, SearchOption.AllDirectories).Where(_isContainer)).ToList();
				var grfsToAdd = _loadGrfs(containers.Select(Path.GetFullPath)).ToList();

				grfs.AddRange(grfsToAdd);

				foreach (GrfHolder grf in grfsToAdd) {
					// Both the pattern and the entry names are lower-cased, so entry matching
					// ignores letter case.
					var pattern = Methods.WildcardToRegex(path.RelativePath).ToLowerInvariant();

					if (!_regexes.ContainsKey(pattern))
						_regexes[pattern] = new Regex(pattern);

					var regex = _regexes[pattern];
					List<TkPath> filesToAdd;

					// With null, every matching entry is taken. Otherwise entries already
					// recorded, compared ignoring case, are skipped, and the new ones are recorded
					// for later containers.
					if (processedFiles == null) {
						filesToAdd = _exclude(grf.FileTable.Files.Where(p => regex.IsMatch(p.ToLowerInvariant()))).Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
					}
					else {
						var pathsOfFiles = _exclude(grf.FileTable.Files.Where(p => !processedFiles.Contains(p, StringComparer.OrdinalIgnoreCase) && regex.IsMatch(p.ToLowerInvariant())));
						processedFiles.AddRange(pathsOfFiles);
						filesToAdd = pathsOfFiles.Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
					}

					// Decompressed entry sizes feed _overallSize for the time-left estimate.
					_overallSize += (ulong)filesToAdd.Sum(p => grf.FileTable[p.RelativePath].NewSizeDecompressed);
					paths.AddRange(filesToAdd);
				}
			}
		}

		/// <summary>
		/// Overload for a single container path; a path that does not exist is skipped without
		/// error.
		/// </summary>
		private void _addContainerFiles(string filePath, List<TkPath> paths, List<string> processedFiles, List<GrfHolder> grfs) {
			if (File.Exists(filePath)) {
				var grfsToAdd = _loadGrfs(new[] { Path.GetFullPath(filePath) }).ToList();
				grfs.AddRange(grfsToAdd);

				foreach (GrfHolder grf in grfsToAdd) {
					List<TkPath> filesToAdd;

					if (processedFiles == null) {
						filesToAdd = _exclude(grf.FileTable.Files).Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
					}
					else {
						var filesPath = _exclude(grf.FileTable.Files.Where(p => !processedFiles.Contains(p, StringComparer.OrdinalIgnoreCase)));
						processedFiles.AddRange(filesPath);
						filesToAdd = filesPath.Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
					}

					_overallSize += (ulong)filesToAdd.Sum(p => grf.FileTable[p.RelativePath].NewSizeDecompressed);
					paths.AddRange(filesToAdd);
				}
			}
		}

		/// <summary>
		/// Overload for many containers, all opened by _loadGrfs before the loop; cancellation is
		/// checked between containers.
		/// </summary>
		private void _addContainerFiles(IEnumerable<string> files, List<TkPath> paths, List<string> processedFiles, List<GrfHolder> grfs) {
			var grfsToAdd = _loadGrfs(files.Select(Path.GetFullPath)).ToList();
			grfs.AddRange(grfsToAdd);

			foreach (GrfHolder grf in grfsToAdd) {
				List<TkPath> filesToAdd;
				
				if (IsCancelling)
					throw new OperationCanceledException();

				if (processedFiles == null) {
					filesToAdd = _exclude(grf.FileTable.Files).Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
				}
				else {
					var filesPath = _exclude(grf.FileTable.Files.Where(p => !processedFiles.Contains(p, StringComparer.OrdinalIgnoreCase)));
					processedFiles.AddRange(filesPath);
					filesToAdd = filesPath.Select(p => new TkPath { FilePath = grf.FileName, RelativePath = p }).ToList();
				}

				_overallSize += (ulong)filesToAdd.Sum(p => grf.FileTable[p.RelativePath].NewSizeDecompressed);
				paths.AddRange(filesToAdd);
			}
		}

		/// <summary>
		/// A directory is searched recursively from the working directory with the pattern
		/// "&lt;dir&gt;\*". Anything else is used as a search pattern, and if GetFiles throws for
		/// it, nothing is added.
		/// </summary>
		private void _addNonContainerFiles(string pathToSearch, List<TkPath> paths, List<string> processedFiles) {
			// It's a physical directory
			if (Directory.Exists(pathToSearch)) {
				if (IsCancelling)
					throw new OperationCanceledException();

				// Directory.Exists above resolves relative paths against the process's current
				// directory, which the working-directory handler keeps in step with the configured
				// one.
				var nonContainerFiles = _exclude(Directory.GetFiles(HashToolConfiguration.WorkingDirectory, Path.Combine(pathToSearch, "*"), SearchOption.AllDirectories).Where(p => !_isContainer(p))).ToList();

				// Removes names already recorded and records the rest before their sizes are
				// summed.
				_validateProcessedFiles(processedFiles, nonContainerFiles);
				_overallSize += (ulong)nonContainerFiles.Sum(p => new FileInfo(p).Length);

				paths.AddRange(nonContainerFiles.Select(p => new TkPath { FilePath = p }));
			}
			else {
				if (IsCancelling)
					throw new OperationCanceledException();

				string[] files;

				try {
					files = Directory.GetFiles(HashToolConfiguration.WorkingDirectory, pathToSearch, SearchOption.AllDirectories);
				}
				catch { return; }

				var nonContainerFiles = _exclude(files.Where(p => !_isContainer(p))).ToList();

				_validateProcessedFiles(processedFiles, nonContainerFiles);
				_overallSize  += (ulong)nonContainerFiles.Sum(p => new FileInfo(p).Length);
				paths.AddRange(nonContainerFiles.Select(p => new TkPath { FilePath = p }));
			}
		}

		/// <summary>
		/// Takes paths already found by a wildcard search and already filtered to non-containers.
		/// </summary>
		private void _addNonContainerFiles(IEnumerable<string> files, List<TkPath> paths, List<string> processedFiles) {
			var nonContainerFiles = _exclude(files).ToList();

			_validateProcessedFiles(processedFiles, nonContainerFiles);
			_overallSize += (ulong)nonContainerFiles.Sum(p => new FileInfo(p).Length);
			paths.AddRange(nonContainerFiles.Select(p => new TkPath { FilePath = p}));
		}

		/// <summary>
		/// Sends "*" through the wildcard branch of _addFiles with no processedFiles list, so every
		/// file and every container entry under HeadDirectory is taken; _removeIdenticalPaths also
		/// skips its name pass in this mode.
		/// </summary>
		private List<TkPath> _getPathsForUsingEverything(List<GrfHolder> grfs) {
			List<TkPath> paths = new List<TkPath>();
			_addFiles(new TkPath { FilePath = "*" }, paths, null, grfs);
			return paths;
		}

		/// <summary>
		/// Each entry of ExtraConfigFile that exists is read as an ini file, and every value in its
		/// [Data] section that names an existing file is loaded as a container; an entry that is
		/// not an existing file goes through _addFiles as a path.
		/// </summary>
		private List<TkPath> _getPathsForConfigFile(List<GrfHolder> grfs) {
			List<string> containers = new List<string>();
			// Created once, so containers and files found through different ini entries are
			// deduplicated against each other.
			List<string> processedFiles = HashToolConfiguration.CanBeHashedMoreThanOnce ? null : new List<string>();
			List<string> iniFiles = HashToolConfiguration.CleanString(HashToolConfiguration.ExtraConfigFile);

			List<TkPath> filesToAdd = new List<TkPath>();

			foreach (string iniFile in iniFiles) {
				if (File.Exists(iniFile)) {

					try {
						using (StreamReader reader = new StreamReader(iniFile)) {
							while (reader.ReadLine() != "[Data]" && !reader.EndOfStream) ;

							// Reaching the end of the stream before or right at the header makes
							// the file count as invalid.
							if (reader.EndOfStream)
								throw new Exception("Couldn't find the section [Data].");

							while (!reader.EndOfStream) {
								string line = reader.ReadLine();

								if (!string.IsNullOrEmpty(line)) {
									// The text between the first and second '=' is kept, so
									// "0=data.grf" gives "data.grf"; a line with no '=' throws and
									// the whole file is reported as invalid.
									string result = line.Split('=')[1];

									if (File.Exists(result))
										containers.Add(result);
								}
							}
						}

						_addContainerFiles(containers, filesToAdd, processedFiles, grfs);
					}
					catch (Exception err) {
						ErrorHandler.HandleException("Invalid ini file format." + Environment.NewLine + err, ErrorLevel.Warning);
					}
				}
				else {
					_addFiles(new TkPath { FilePath = iniFile }, filesToAdd, processedFiles, grfs);
				}
			}

			return filesToAdd;
		}

		/// <summary>
		/// Recorded names are head-relative while the candidates are full paths, so HeadDirectory
		/// is put back on for the exact-match removal; the remaining candidates are then recorded
		/// in relative form.
		/// </summary>
		private void _validateProcessedFiles(List<string> processedFiles, ICollection<string> nonContainerFiles) {
			if (processedFiles != null) {
				foreach (string processedFile in processedFiles) {
					nonContainerFiles.Remove(HeadDirectory + processedFile);
				}

				processedFiles.AddRange(nonContainerFiles.Select(_removeHeadDirectory));
			}
		}

		/// <summary>
		/// An empty ExclusionList returns the input unchanged. Otherwise each exclusion wildcard
		/// becomes a cached regex, and paths whose lower-cased head-relative form matches it are
		/// dropped, one pattern after another.
		/// </summary>
		private List<string> _exclude(IEnumerable<string> files) {
			if (HashToolConfiguration.ExclusionList == "")
				return files.ToList();

			var excludedFiles = HashToolConfiguration.CleanString(HashToolConfiguration.ExclusionList);
			string pattern;
			var fls = files.ToList();

			foreach (string exFile in excludedFiles) {
				pattern = Methods.WildcardToRegex(exFile).ToLowerInvariant();
				Regex regex;

				if (_regexes.ContainsKey(pattern))
					regex = _regexes[pattern];
				else {
					regex = new Regex(pattern);
					_regexes[pattern] = regex;
				}

				fls = fls.Where(p => !regex.IsMatch(_removeHeadDirectory(p).ToLowerInvariant())).ToList();
			}

			return fls;
		}

		/// <summary>
		/// Opens every container in order. If a cancel or a load error occurs, the holders opened
		/// so far are closed before the exception continues up.
		/// </summary>
		private IEnumerable<GrfHolder> _loadGrfs(IEnumerable<string> containers) {
			List<GrfHolder> grfs = new List<GrfHolder>();

			try {
				foreach (var container in containers) {
					if (IsCancelling)
						throw new OperationCanceledException();

					var grfHolder = new GrfHolder(container, GrfLoadOptions.Normal);
					grfs.Add(grfHolder);
				}
			}
			catch {
				// The holders loaded so far are never handed back, so they are closed here.
				grfs.ForEach(p => p.Close());
				throw;
			}

			return grfs;
		}

		/// <summary>
		/// Results are memoised per full path; the cache is only valid for the current
		/// HeadDirectory, which is why the working-directory handler clears it.
		/// </summary>
		private string _removeHeadDirectory(string path) {
			lock (_removedHeadDirectories) {
				if (!_removedHeadDirectories.ContainsKey(path))
					_removedHeadDirectories[path] = path.ReplaceFirst(HeadDirectory, "");

				return _removedHeadDirectories[path];
			}
		}

		/// <summary>
		/// Measures text in the file label's font, so the displayed path can be shortened to fit
		/// the label's width.
		/// </summary>
		private FormattedText _getText(string text) {
			return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			                         new Typeface(_tbFileProcessed.FontFamily, _tbFileProcessed.FontStyle, _tbFileProcessed.FontWeight, _tbFileProcessed.FontStretch),
			                         _tbFileProcessed.FontSize, new SolidColorBrush(Colors.Black));
		}

		/// <summary>
		/// Runs on the UI thread through Dispatcher.Invoke. First it shortens the current path: dif
		/// starts at length − 10 and CompactPath(dif) is applied until the text fits, dif drops to
		/// 0, or a pass no longer shortens the string. Then it updates the speed average and, every
		/// third call, the labels; any failure here is ignored so the scan continues.
		/// </summary>
		private void _thread_ProgressUpdate(object state) {
			Dispatcher.Invoke(() => {
				try {
					string compacted = _currentFile;
					var formattedText = _getText(compacted);
					double predictedWidth = formattedText.Width;

					int dif = compacted.Length - 10;

					while (predictedWidth > _tbFileProcessed.ActualWidth && dif > 0) {
						compacted = compacted.CompactPath(dif);
						predictedWidth = _getText(compacted).Width;

						if (compacted.Length - 10 >= dif)
							break;
						else
							dif = compacted.Length - 10;
					}

					_tbFileProcessed.Text = compacted;

					// Worked example: 2,000,000 new bytes gives a sample of 19,000,000; with a
					// previous average of 10,000,000 the new average is 0.05 × 19,000,000 + 0.95 ×
					// 10,000,000 = 10,450,000.
					double fSizeComparison = (float)(_currentSizeProcessed - _oldCurrentSizeProcessed) * 9.5f;

					_oldCurrentSizeProcessed = _currentSizeProcessed;
					_averageSpeed = _smoothingFactor * fSizeComparison + (1 - _smoothingFactor) * _averageSpeed;

					_refreshCounter++;
					_refreshCounter %= 3;

					if (_refreshCounter == 0) {
						_tbProcessingSpeed.Text = ((long)_averageSpeed).FileSizeToString() + "/s";

						if (_averageSpeed > 0)
							_tbTimeRemaining.Text = ((long)((_overallSize - _currentSizeProcessed) / _averageSpeed) + 1).SecondsToString();
						else
							_tbTimeRemaining.Text = "Calculating...";
					}
				}
				catch { }
			});
		}

		/// <summary>
		/// Unsubscribes from progress, fills a HashObject from the current configuration on the UI
		/// thread, clears the labels, and saves the report as Scans\scan_&lt;timestamp&gt;.tko
		/// under the roaming directory; the progress bar is set to finished whether or not the save
		/// worked.
		/// </summary>
		private void _scanFinished(object state) {
			try {
				try {
					_thread.ProgressUpdate -= _thread_ProgressUpdate;

					List<Tuple<TkPath, byte[]>> hashes = (List<Tuple<TkPath, byte[]>>)state;

					HashObject data = new HashObject();

					Dispatcher.Invoke(() => {
						data.ExploreMethod = HashToolConfiguration.HashExploreMode;
						data.HashMethod = HashToolConfiguration.Hash;
						data.Hashes = hashes;
						data.IsPartial = IsPartial;
						data.HeadDirectory = HeadDirectory;

						_tbFileProcessed.Text = "";
						_tbTimeRemaining.Text = "";
						_tbProcessingSpeed.Text = "";
					});

					_progressBar.Display = "Compacting scan report...";
					_progressBar.IsIndeterminate = true;

					DateTime dt = DateTime.Now;
					// The "HH" format gives a 24-hour clock, so two scans made 12 hours apart get
					// different report names.
					string dateName = dt.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);
					string latestReport = GrfPath.Combine(HashToolConfiguration.RoamingDirectory, string.Format("Scans\\scan_{0}.tko", dateName));

					// Creates the Scans folder when it does not exist yet.
					GrfPath.CreateDirectoryFromFile(latestReport);

					// The link is shown only once the report is saved, so it never points to a
					// report whose save failed.
					data.Save(latestReport);

					// Kept so the latest-scan link can open this report later.
					_latestReport = latestReport;

					_linkLastSelected.Dispatch(p => p.ContentLink = "Select latest scan (" + Path.GetFileName(latestReport) + ")");
					_linkLastSelected.Dispatch(p => p.Visibility = Visibility.Visible);
				}
				catch (Exception err) {
					ErrorHandler.HandleException(err, ErrorLevel.Warning);
				}
			}
			finally {
				_progressBar.SetSpecialState(TkProgressBar.ProgressStatus.Finished);
			}
		}

		private void _linkLastSelected_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			try {
				if (_latestReport != null)
					OpeningService.FileOrFolder(_latestReport, false);
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}

		private void _linkStartScan_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			BeginStartScan();
		}

		/// <summary>
		/// Public entry point, with the same effect as clicking the start link.
		/// </summary>
		public void Scan() {
			BeginStartScan();
		}

		private void _linkWorkingDirectory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			try {
				// A null result, which means no folder was picked, leaves the configuration
				// unchanged.
				string path = TkPathRequest.Folder(new[] { "selectedPath", HashToolConfiguration.WorkingDirectory });
				if (path != null) {
					string oldPath = HashToolConfiguration.WorkingDirectory;
					try {
						HashToolConfiguration.WorkingDirectory = path;
						// Relative paths used while gathering, such as in Directory.Exists and
						// File.Exists, resolve against this directory.
						Directory.SetCurrentDirectory(path);
						// The next scan works out its head directory from the new working directory.
						HeadDirectory = null;
						// Cached relative paths were computed against the old head directory, so
						// they are discarded.
						lock (_removedHeadDirectories) {
							_removedHeadDirectories.Clear();
						}
						_updateWorkingLink();
					}
					catch (Exception err) {
						// Restores both the configured and the current directory, so they stay in
						// step after a failure.
						HashToolConfiguration.WorkingDirectory = oldPath;
						Directory.SetCurrentDirectory(oldPath);
						ErrorHandler.HandleException(err, ErrorLevel.Warning);
					}
				}
			}
			catch (Exception err) {
				ErrorHandler.HandleException(err, ErrorLevel.Warning);
			}
		}
	}
}

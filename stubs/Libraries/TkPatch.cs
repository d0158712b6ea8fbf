// Stand-in for the maker's GRF patch format: a zip archive whose entries are written under the
// current directory; an entry named "-path" removes "path" instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GRF.Core;
using GRF.Threading;
using Utilities;

namespace GRF.FileFormats.TkPatchFormat {
	public class TkPatchEntry {
		public TkPath TkPath { get; set; }
		public EntryType Flags { get; set; }
		internal String EntryName { get; set; }
	}

	public class TkPatch : IProgress {
		private readonly String _fileName;

		public TkPatch(String fileName) {
			_fileName = fileName;

			using (ZipArchive archive = ZipFile.OpenRead(fileName)) {
				Table = archive.Entries.Where(p => p.Name != "").Select(p => {
					Boolean remove = p.FullName.StartsWith("-");
					return new TkPatchEntry {
						EntryName = p.FullName,
						TkPath = new TkPath { FilePath = (remove ? p.FullName.Substring(1) : p.FullName).Replace('/', '\\') },
						Flags = remove ? EntryType.RemoveFile : EntryType.File
					};
				}).ToList();
			}
		}

		public List<TkPatchEntry> Table { get; private set; }

		public static void Apply(TkPatch patch) {
			String root = Directory.GetCurrentDirectory();

			using (ZipArchive archive = ZipFile.OpenRead(patch._fileName)) {
				for (Int32 i = 0; i < patch.Table.Count && !patch.IsCancelling; i++) {
					TkPatchEntry entry = patch.Table[i];
					String target = Path.Combine(root, entry.TkPath.FilePath.Replace('\\', Path.DirectorySeparatorChar));

					if (entry.Flags.HasFlag(EntryType.RemoveFile)) {
						if (File.Exists(target))
							File.Delete(target);
					}
					else {
						Directory.CreateDirectory(Path.GetDirectoryName(target));
						archive.GetEntry(entry.EntryName).ExtractToFile(target, true);
					}

					patch.Progress = (i + 1f) / patch.Table.Count * 100f;
				}
			}

			patch.IsCancelled = patch.IsCancelling;
		}

		public Single Progress { get; set; }
		public Boolean IsCancelling { get; set; }
		public Boolean IsCancelled { get; set; }

		public void CancelOperation() {
			IsCancelling = true;
		}
	}
}

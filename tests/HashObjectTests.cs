/*
 * Checks that a HashObject saved to a temporary file loads back with the same explore method, hash
 * method, partial flag, head directory and entries, and that a file which is not a report is
 * refused. The round trip covers a container path with a non-ASCII name and an entry holding the
 * hash method's Error value.
 */
using System;
using System.IO;
using TKHashTool.ApplicationConfiguration;
using TKHashTool.Core.FileFormats;
using Utilities;
using Utilities.Hash;
using Xunit;

namespace TKHashTool.Tests {
	public class HashObjectTests {
		[Fact]
		public void SavedReportLoadsBackWhole() {
			string file = Path.GetTempFileName();
			try {
				var report = new HashObject { ExploreMethod = HashExploreMethod.ByUsingDataIni, HashMethod = HashToolConfiguration.Hashes[1], IsPartial = true, HeadDirectory = @"C:\Gravity\" };
				report.Hashes.Add(new Utilities.Extension.Tuple<TkPath, byte[]>(new TkPath(@"data.grf?data\é.txt"), new byte[] { 1, 2, 3, 4 }));
				report.Hashes.Add(new Utilities.Extension.Tuple<TkPath, byte[]>(new TkPath("loose.exe"), report.HashMethod.Error));
				report.Save(file);

				var loaded = new HashObject(file);

				Assert.Equal(HashExploreMethod.ByUsingDataIni, loaded.ExploreMethod);
				// Same, not Equal: loading must return the configured hash method instance itself,
				// not an equal copy.
				Assert.Same(HashToolConfiguration.Hashes[1], loaded.HashMethod);
				Assert.True(loaded.IsPartial);
				Assert.Equal(@"C:\Gravity\", loaded.HeadDirectory);
				Assert.Equal(2, loaded.NumberOfFilesHashed);
				Assert.Equal(new TkPath(@"data.grf?data\é.txt"), loaded.Hashes[0].Item1);
				Assert.Equal(new byte[] { 1, 2, 3, 4 }, loaded.Hashes[0].Item2);
				// "loose.exe" has no container separator, so its relative path is null after
				// loading.
				Assert.Null(loaded.Hashes[1].Item1.RelativePath);
				// Compared through Methods.ByteArrayCompare so the bytes are checked rather than
				// the array reference.
				Assert.True(Methods.ByteArrayCompare(report.HashMethod.Error, loaded.Hashes[1].Item2));
			}
			finally {
				File.Delete(file);
			}
		}

		[Fact]
		public void FileThatIsNotAReportIsRefused() {
			string file = Path.GetTempFileName();
			try {
				// Text that is not a report must make the constructor throw FileFormatException.
				File.WriteAllText(file, "PK not a scan report");
				Assert.Throws<FileFormatException>(() => new HashObject(file));
			}
			finally {
				File.Delete(file);
			}
		}
	}
}

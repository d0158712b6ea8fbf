/*
 * Builds small MD5 scan reports from path and content pairs, runs HashObjectComparer.GetIssues on
 * a master and a user report, and compares the issues as sorted "type path" strings. The first
 * test uses exact paths and triggers each issue kind listed in its expected array. The second
 * shows that, when paths need not be exact, an entry inside a container can be matched by its
 * inner path somewhere else and is then reported as HoPathOverride rather than as missing plus
 * extra.
 */
using System.Linq;
using TKHashTool.Core;
using TKHashTool.Core.FileFormats;
using Utilities;
using Utilities.Hash;
using Xunit;

namespace TKHashTool.Tests {
	public class HashObjectComparerTests {
		private static readonly IHash _md5 = new Md5Hash();

		private static HashObject _report(params (string Path, string Content)[] files) {
			var report = new HashObject { HashMethod = _md5 };
			// A null content stands for a file that could not be read, so its hash is stored as
			// the hash method's Error value; "unread.txt" below then yields both HoGenericError
			// and HoMissingFile.
			foreach (var file in files)
				report.Hashes.Add(new Utilities.Extension.Tuple<TkPath, byte[]>(new TkPath(file.Path), file.Content == null ? _md5.Error : _md5.ComputeByteHash(System.Text.Encoding.ASCII.GetBytes(file.Content))));
			return report;
		}

		private static string[] _issues(HashObject master, HashObject user, bool useExactPath) {
			// Sorting makes the result independent of the order GetIssues yields issues in, so
			// expected arrays can be compared directly.
			return HashObjectComparer.GetIssues(master, user, useExactPath).Select(p => p.ValidationType + " " + p.Path).OrderBy(p => p).ToArray();
		}

		[Fact]
		public void ExactPathsReportEveryKindOfIssue() {
			var master = _report(("same.txt", "a"), ("changed.txt", "b"), ("missing.txt", "c"), ("dup.txt", "d"), ("dup.txt", "d"), ("unread.txt", "e"));
			// "twice.txt" exists only in the user report, twice, so it is flagged as both
			// duplicate and extra; "dup.txt" is doubled only in the master and gives one duplicate
			// issue.
			var user = _report(("same.txt", "a"), ("dup.txt", "d"), ("changed.txt", "B"), ("extra.txt", "f"), ("unread.txt", null), ("twice.txt", "g"), ("twice.txt", "g"));

			Assert.Equal(new[] {
				"HoDuplicateFile dup.txt",
				"HoDuplicateFile twice.txt",
				"HoExtraFile twice.txt",
				"HoExtraFile extra.txt",
				"HoGenericError unread.txt",
				"HoHashDifferent changed.txt",
				"HoMissingFile missing.txt",
				"HoMissingFile unread.txt",
			}.OrderBy(p => p), _issues(master, user, true));
		}

		[Fact]
		public void ContainerEntriesMatchElsewhereUnlessPathsAreExact() {
			var master = _report((@"data.grf?data\loose.txt", "a"), (@"data.grf?data\moved.txt", "b"), (@"data.grf?data\edited.txt", "c"), (@"data.grf?data\same.txt", "d"));
			// "loose.txt" and "moved.txt" differ in content as well as location, yet without exact
			// paths they give only HoPathOverride, not HoHashDifferent; only "edited.txt", at the
			// same full path, reports its changed hash.
			var user = _report((@"data\loose.txt", "A"), (@"patch.grf?data\moved.txt", "B"), (@"data.grf?data\edited.txt", "C"), (@"data.grf?data\same.txt", "d"));

			Assert.Equal(new[] {
				@"HoHashDifferent data.grf?data\edited.txt",
				@"HoPathOverride Master : data.grf?data\loose.txt; User : data\loose.txt",
				@"HoPathOverride Master : data.grf?data\moved.txt; User : patch.grf?data\moved.txt",
			}, _issues(master, user, false));

			// This expected array is not sorted by the test, so it must stay written in sorted
			// order.
			Assert.Equal(new[] {
				@"HoExtraFile data\loose.txt",
				@"HoExtraFile patch.grf?data\moved.txt",
				@"HoHashDifferent data.grf?data\edited.txt",
				@"HoMissingFile data.grf?data\loose.txt",
				@"HoMissingFile data.grf?data\moved.txt",
			}, _issues(master, user, true));
		}
	}
}

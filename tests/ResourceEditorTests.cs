/*
 * Tests ResourceEditor, which reads and writes key=value settings in a block of fixed-width text
 * lines. Block builds these blocks, and the tests write keys with SetString and read them back
 * with GetLineString, by key or by line index. GetSubData copies the bytes from the start marker
 * to the end marker out of a larger buffer, and SetSubData writes them back in place. The last
 * test covers how HashToolConfiguration splits comma and line-separated lists.
 */
using System.Linq;
using System.Text;
using TKHashTool.ApplicationConfiguration;
using TKHashTool.Core;
using Utilities.Services;
using Xunit;

namespace TKHashTool.Tests {
	public class ResourceEditorTests {
		// Fixed 102-byte lines: the text, '<' up to 100 bytes, then CRLF.
		internal static byte[] Block(params string[] lines) {
			return EncodingService.ANSI.GetBytes(string.Concat(lines.Select(p => p.PadRight(100, '<') + "\r\n")));
		}

		[Fact]
		public void SetsAndReadsKeys() {
			// Line indices: 0 [start], 1 IsUserMode, 2 HashType, 3 and 4 empty, 5 [end].
			var block = Block("[start]", "IsUserMode=False", "HashType=0", "", "", "[end]");

			ResourceEditor.SetString("HashType", block, "1");
			// A key not yet in the block takes the first empty line, here index 3.
			ResourceEditor.SetString("Unknown", block, "x");

			Assert.Equal("False", ResourceEditor.GetLineString(block, "IsUserMode"));
			Assert.Equal("1", ResourceEditor.GetLineString(block, "HashType"));
			Assert.Equal("Unknown=x", ResourceEditor.GetLineString(block, 3));
			// A key that is absent reads back as the text "NULL", not null.
			Assert.Equal("NULL", ResourceEditor.GetLineString(block, "Missing"));
		}

		[Fact]
		public void LongValueSpillsOntoNextLinesAndReadsBackWhole() {
			var block = Block("[start]", "ExclusionList=", "", "", "", "[end]");
			string list = string.Join(",", Enumerable.Range(0, 12).Select(p => @"data\file" + p + ".txt"));

			ResourceEditor.SetString("ExclusionList", block, list);
			ResourceEditor.SetString("Extra", block, "after");

			Assert.Equal(list, ResourceEditor.GetLineString(block, "ExclusionList"));
			Assert.Equal("after", ResourceEditor.GetLineString(block, "Extra"));
			Assert.Equal("[end]", ResourceEditor.GetLineString(block, 5));

			// A value that fills its line exactly still ends on it.
			block = Block("[start]", "ExclusionList=", "Extra=", "", "[end]");
			// "ExclusionList=" is 14 characters, and 14 + 86 = 100, so the value fills the line to
			// the last byte.
			list = new string('x', 86);

			ResourceEditor.SetString("ExclusionList", block, list);
			ResourceEditor.SetString("Extra", block, "after");

			Assert.Equal(list, ResourceEditor.GetLineString(block, "ExclusionList"));
			Assert.Equal("after", ResourceEditor.GetLineString(block, "Extra"));
		}

		[Fact]
		public void SubBlockIsCopiedBetweenMarkersAndWrittenBack() {
			var file = Encoding.ASCII.GetBytes("MZ binary bytes ").Concat(Block("[start]", "IsUserMode=False", "[end]")).Concat(Encoding.ASCII.GetBytes(" trailing")).ToArray();

			var sub = ResourceEditor.GetSubData(file, "[start]", "[end]");
			// The result runs through the whole [end] line, padding and CRLF included: 3 * 102 =
			// 306 bytes.
			Assert.Equal(3 * 102, sub.Length);

			ResourceEditor.SetString("IsUserMode", sub, "True");
			ResourceEditor.SetSubData(file, "[start]", sub);

			Assert.Equal("True", ResourceEditor.GetLineString(ResourceEditor.GetSubData(file, "[start]", "[end]"), "IsUserMode"));
			// Writing back must leave the end marker line and the bytes after it unchanged.
			Assert.EndsWith("[end]".PadRight(100, '<') + "\r\n trailing", Encoding.ASCII.GetString(file));
		}

		[Fact]
		public void ListsAreCleanedIntoEntries() {
			// Entries are trimmed and empty ones dropped, but a space inside a name is kept.
			Assert.Equal(new[] { @"data\*.rsw", "data\\mymap.gnd", "a b.txt" }, HashToolConfiguration.CleanString(" data\\*.rsw, data\\mymap.gnd\r\n\r\n a b.txt ,"));
			Assert.Equal(@"data\*.rsw,a.txt", HashToolConfiguration.CleanStringToString("data\\*.rsw\r\n, a.txt"));
		}
	}
}

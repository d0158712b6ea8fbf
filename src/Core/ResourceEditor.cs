using System;
using System.Text;
using Utilities.Services;

namespace TKHashTool.Core {
	/// <summary>
	/// Settings are fixed-width lines of 102 bytes: 100 text bytes padded with '&lt;', then CRLF
	/// (or '&lt;' and LF after text that fills all 100 bytes).
	/// Line 3 starts at byte 306.
	/// </summary>
	public static class ResourceEditor {
		public static void SetString(Int32 lineOffset, Byte[] hashTool, String text) {
			lineOffset = GetLine(lineOffset);
			Byte[] stringBytes = EncodingService.ANSI.GetBytes(text);
			Int32 i = 0;

			while (i < stringBytes.Length) {
				// Text longer than 100 bytes spills onto the following lines, 100 bytes per line,
				// overwriting whatever was there.
				if (stringBytes.Length - i > 100) {
					Buffer.BlockCopy(stringBytes, i, hashTool, lineOffset, 100);
					Buffer.BlockCopy(EncodingService.ANSI.GetBytes("\r\n"), 0, hashTool, lineOffset + 100, 2);
					i += 100;
					lineOffset += 102;
				}
				else {
					Buffer.BlockCopy(stringBytes, i, hashTool, lineOffset, stringBytes.Length - i);

					// Pads the rest of the 100 bytes with '<', which GetString reads as the end of
					// the text.
					for (Int32 j = stringBytes.Length - i; j < 100; j++) {
						hashTool[lineOffset + j] = (Byte) '<';
					}

					// Text that fills the last line leaves no room for the '<', which then takes
					// the place of the CR.
					Buffer.BlockCopy(EncodingService.ANSI.GetBytes(stringBytes.Length - i == 100 ? "<\n" : "\r\n"), 0, hashTool, lineOffset + 100, 2);
					break;
				}
			}
		}

		public static void SetString(String settingName, Byte[] hashTool, String text) {
			for (Int32 i = 0; i < hashTool.Length; i += 102) {
				String line = GetString(hashTool, i);
				String[] values = line.Split('=');

				// The first empty line also matches, so an unknown setting is written into the
				// first free slot. If no line matches, nothing is written.
				if (values.Length > 1 && values[0] == settingName || line == "") {
					// Turns the byte offset back into a line index, because the other overload
					// multiplies it by 102 again.
					SetString(i/102, hashTool, settingName + "=" + text);
					return;
				}
			}
		}

		public static Int32 GetLine(Int32 index) {
			return 102 * index;
		}

		public static String GetLineString(Byte[] data, Int32 line) {
			Int32 offset = GetLine(line);
			return GetString(data, offset);
		}

		public static String GetLineString(Byte[] data, String settingName) {
			for (Int32 i = 0; i < data.Length; i += 102) {
				String line = GetString(data, i);
				String[] values = line.Split('=');

				if (values.Length > 1 && values[0] == settingName) {
					// A value that spilled onto the following lines is read across them; their
					// line breaks are not part of it.
					return values[1].Replace("\r\n", "");
				}
			}

			// A missing setting returns the text "NULL", not a null reference.
			return "NULL";
		}

		public static String GetString(Byte[] data, Int32 offset) {
			Int32 start = offset;

			// Reads up to the first '<'. The text itself must therefore never contain '<'.
			while (data[offset] != '<') {
				offset++;
			}

			return EncodingService.ANSI.GetString(data, start, offset - start);
		}

		public static Int32 GetIndex(Byte[] data, Byte[] toFind) {
			Int32 index = Array.IndexOf(data, toFind[0]);

			// Index 0 counts as not found, so a match at the very start of the data is skipped.
			while (index > 0) {
				Boolean found = true;

				for (Int32 i = 1; i < toFind.Length; i++) {
					if (toFind[i] != data[index + i]) {
						found = false;
						break;
					}
				}

				if (found)
					return index;

				index = Array.IndexOf(data, toFind[0], index + 1);
			}

			return index;
		}

		public static Byte[] GetSubData(Byte[] data, String start, String end) {
			Int32 indexStart = GetIndex(data, EncodingService.ANSI.GetBytes(start));
			Int32 indexEnd = GetIndex(data, EncodingService.ANSI.GetBytes(end));
			// The copy runs from the start marker through the whole line that holds the end
			// marker, assuming both sit at line starts.
			Byte[] subData = new Byte[indexEnd - indexStart + 102];

			Buffer.BlockCopy(data, indexStart, subData, 0, subData.Length);
			return subData;
		}

		public static void SetSubData(Byte[] data, String id, Byte[] subData) {
			Int32 indexStart = GetIndex(data, EncodingService.ANSI.GetBytes(id));
			Buffer.BlockCopy(subData, 0, data, indexStart, subData.Length);
		}
	}
}

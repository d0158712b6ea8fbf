// Stand-in for the maker's Utilities library: the helpers, extensions, services and hashes that TKHashTool calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Utilities {
	public static class Methods {
		public static String ByteArrayToString(Byte[] data) {
			return data == null ? null : BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
		}

		public static Boolean ByteArrayCompare(Byte[] a, Byte[] b) {
			return a == b || (a != null && b != null && a.SequenceEqual(b));
		}

		public static String WildcardToRegex(String pattern) {
			return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
		}

		/// <summary>Whether a file can be created in the current directory.</summary>
		public static Boolean CanWriteTo() {
			String file = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString("N") + ".tmp");
			try {
				File.WriteAllBytes(file, new Byte[0]);
				File.Delete(file);
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>Whether a folder can be created in the current directory.</summary>
		public static Boolean HasWriteAccessToFolder() {
			String folder = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString("N"));
			try {
				Directory.CreateDirectory(folder);
				Directory.Delete(folder);
				return true;
			}
			catch {
				return false;
			}
		}
	}

	/// <summary>A loose file (FilePath) or an entry (RelativePath) inside the container FilePath.</summary>
	public class TkPath {
		public TkPath() {
		}

		public TkPath(String path) {
			String[] parts = path.Split(new[] { '?' }, 2);
			FilePath = parts[0];
			RelativePath = parts.Length > 1 ? parts[1] : null;
		}

		public String FilePath { get; set; }
		public String RelativePath { get; set; }

		public String GetFullPath() {
			return RelativePath == null ? FilePath : FilePath + "?" + RelativePath;
		}

		public override Boolean Equals(Object obj) {
			TkPath path = obj as TkPath;
			return path != null && path.FilePath == FilePath && path.RelativePath == RelativePath;
		}

		public override Int32 GetHashCode() {
			return GetFullPath().GetHashCode();
		}

		public override String ToString() {
			return GetFullPath();
		}
	}
}

namespace Utilities.Extension {
	public class Tuple<T1, T2> {
		public Tuple(T1 item1, T2 item2) {
			Item1 = item1;
			Item2 = item2;
		}

		public T1 Item1 { get; set; }
		public T2 Item2 { get; set; }
	}

	public static class Extensions {
		/// <summary>The extension in lower case with its dot, or null when there is none.</summary>
		public static String GetExtension(this String path) {
			String extension = Path.GetExtension(path);
			return String.IsNullOrEmpty(extension) ? null : extension.ToLowerInvariant();
		}

		public static String ReplaceFirst(this String text, String search, String replace) {
			Int32 index = text.IndexOf(search, StringComparison.Ordinal);
			return index < 0 || search.Length == 0 ? text : text.Substring(0, index) + replace + text.Substring(index + search.Length);
		}

		/// <summary>Shortens a path to about maxLength characters by replacing its middle with "...".</summary>
		public static String CompactPath(this String path, Int32 maxLength) {
			if (path.Length <= maxLength || maxLength < 5)
				return path;

			Int32 tail = (maxLength - 3) / 2;
			return path.Substring(0, maxLength - 3 - tail) + "..." + path.Substring(path.Length - tail);
		}

		/// <summary>Keeps the end of a path, the file name first, within maxLength characters.</summary>
		public static String CutFileName(this String path, Int32 maxLength) {
			return path.Length <= maxLength ? path : "..." + path.Substring(path.Length - maxLength + 3);
		}

		public static String FileSizeToString(this Int64 size) {
			String[] units = { "B", "KB", "MB", "GB", "TB" };
			Double value = size;
			Int32 unit = 0;

			while (Math.Abs(value) >= 1024 && unit < units.Length - 1) {
				value /= 1024;
				unit++;
			}

			return String.Format(System.Globalization.CultureInfo.InvariantCulture, unit == 0 ? "{0:0} {1}" : "{0:0.00} {1}", value, units[unit]);
		}

		public static String SecondsToString(this Int64 seconds) {
			TimeSpan time = TimeSpan.FromSeconds(seconds);
			return time.TotalHours >= 1 ? String.Format("{0}h {1:00}m {2:00}s", (Int64) time.TotalHours, time.Minutes, time.Seconds) :
				time.TotalMinutes >= 1 ? String.Format("{0}m {1:00}s", time.Minutes, time.Seconds) : time.Seconds + "s";
		}

		public static Boolean HasFlags(this Enum value, Enum flags) {
			return value.HasFlag(flags);
		}
	}
}

namespace Utilities.Services {
	public static class EncodingService {
		/// <summary>A one-byte encoding, the same on .NET Framework and .NET.</summary>
		public static readonly Encoding ANSI = Encoding.GetEncoding(28591);
	}

	/// <summary>Opens Windows Explorer on a file or folder.</summary>
	public static class OpeningService {
		public static void FileOrFolder(String path, Boolean openFolderOnly) {
			if (openFolderOnly)
				Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
			else
				FilesOrFolders(path);
		}

		public static void FilesOrFolders(String path) {
			Process.Start("explorer.exe", "/select,\"" + path + "\"");
		}
	}
}

namespace Utilities.Hash {
	public interface IHash {
		/// <summary>The marker stored for a file that could not be hashed; no hash of this algorithm has its length.</summary>
		Byte[] Error { get; }
		Byte[] ComputeByteHash(Byte[] data);
	}

	public class Md5Hash : IHash {
		public Byte[] Error {
			get { return new Byte[0]; }
		}

		public Byte[] ComputeByteHash(Byte[] data) {
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(data);
		}

		public override String ToString() {
			return "MD5";
		}
	}

	public class Crc32Hash : IHash {
		public Byte[] Error {
			get { return new Byte[0]; }
		}

		public Byte[] ComputeByteHash(Byte[] data) {
			return System.IO.Hashing.Crc32.Hash(data);
		}

		public override String ToString() {
			return "CRC32";
		}
	}
}

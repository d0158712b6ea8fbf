using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Utilities.Hash;

namespace TKHashTool.ApplicationConfiguration {
	/// <summary>
	/// The options of the running tool; a client reads its preset into them from its settings block.
	/// </summary>
	public static class HashToolConfiguration {
		public const String HashToolStartSettings = "[TKHashTool settings start]";
		public const String HashToolEndSettings = "[TKHashTool settings end]";

		// The settings block stores HashType as an index into this list.
		public static readonly List<IHash> Hashes = new List<IHash> { new Md5Hash(), new Crc32Hash() };

		static HashToolConfiguration() {
			Hash = Hashes[0];
			HashExploreMode = HashExploreMethod.ByUsingEverything;
			ExclusionList = "";
			ExtraConfigFile = "";
			ExtraSpecificFiles = "";
			FileSizeLimit = UInt64.MaxValue;
			WorkingDirectory = Directory.GetCurrentDirectory();
		}

		public static Boolean IsUserMode { get; set; }
		public static HashExploreMethod HashExploreMode { get; set; }
		public static IHash Hash { get; set; }
		public static Boolean CanBeHashedMoreThanOnce { get; set; }
		public static Boolean StartHashing { get; set; }
		public static String ExclusionList { get; set; }
		public static String ExtraConfigFile { get; set; }
		public static String ExtraSpecificFiles { get; set; }
		public static UInt64 FileSizeLimit { get; set; }
		public static String WorkingDirectory { get; set; }

		public static String RoamingDirectory {
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TKHashTool"); }
		}

		public static String PublicVersion {
			get { return "1.0"; }
		}

		public static String RealVersion {
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		}

		/// <summary>
		/// Splits a list typed by the user on commas and line breaks into trimmed, non-empty entries.
		/// </summary>
		public static List<String> CleanString(String text) {
			return (text ?? "").Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p != "").ToList();
		}

		/// <summary>
		/// Puts the entries of a list on one line, as the settings block stores them.
		/// </summary>
		public static String CleanStringToString(String text) {
			return String.Join(",", CleanString(text).ToArray());
		}
	}
}

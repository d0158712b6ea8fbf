/*
 * Reads and writes scan reports in one binary layout: the header, the explore method as one byte,
 * the hash name, a partial flag, the head directory, then a count and one record per file of file
 * path, entry path and hash bytes. The loading constructor reads the fields in exactly the order
 * Save writes them, so the two must change together. Strings go through the private helpers, which
 * prefix each with its UTF-8 byte length, or -1 for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GRF.IO;
using TKHashTool.ApplicationConfiguration;
using Utilities;
using Utilities.Hash;

namespace TKHashTool.Core.FileFormats {
	/// <summary>
	/// A scan report (.tko): the header, then the scan's options and one hash per file.
	/// </summary>
	public class HashObject {
		/// <summary>
		/// Starts with an empty entry list, so NumberOfFilesHashed is 0 until entries are added.
		/// </summary>
		public HashObject() {
			Hashes = new List<Utilities.Extension.Tuple<TkPath, Byte[]>>();
		}

		/// <summary>
		/// Loads a saved report.
		/// </summary>
		public HashObject(String fileName) {
			IBinaryReader reader = new ByteReader(File.ReadAllBytes(fileName));
			// The header is read first so the reader stands at the options; its object is not
			// kept.
			new HashObjectHeader(reader);

			ExploreMethod = (HashExploreMethod) reader.Byte();
			String hashName = _readString(reader);
			// Matched on the ToString() text that Save writes, so a report loads only if that name
			// is one of the configured hashes.
			HashMethod = HashToolConfiguration.Hashes.FirstOrDefault(p => p.ToString() == hashName);

			if (HashMethod == null)
				throw new FileFormatException("Unknown hash method (" + hashName + ").");

			// Save stores the flag with BinaryWriter.Write(Boolean), one byte of 0 or 1; any
			// non-zero byte reads as true.
			IsPartial = reader.Byte() != 0;
			HeadDirectory = _readString(reader);

			Int32 count = reader.Int32();
			// The count is only a capacity; a negative count makes the List constructor throw.
			Hashes = new List<Utilities.Extension.Tuple<TkPath, Byte[]>>(count);

			for (Int32 i = 0; i < count; i++) {
				TkPath path = new TkPath { FilePath = _readString(reader), RelativePath = _readString(reader) };
				// The hash is length-prefixed, so hashes of any length, an empty one included,
				// share this record layout.
				Hashes.Add(new Utilities.Extension.Tuple<TkPath, Byte[]>(path, reader.Bytes(reader.Int32())));
			}
		}

		public List<Utilities.Extension.Tuple<TkPath, Byte[]>> Hashes { get; set; }
		public HashExploreMethod ExploreMethod { get; set; }
		public IHash HashMethod { get; set; }
		public Boolean IsPartial { get; set; }
		public String HeadDirectory { get; set; }

		public Int32 NumberOfFilesHashed {
			get { return Hashes.Count; }
		}

		public void Save(String fileName) {
			using (FileStream stream = File.Create(fileName)) {
				new HashObjectHeader().Write(stream);

				BinaryWriter writer = new BinaryWriter(stream);
				writer.Write((Byte) ExploreMethod);
				_writeString(writer, HashMethod.ToString());
				writer.Write(IsPartial);
				_writeString(writer, HeadDirectory);
				writer.Write(Hashes.Count);

				foreach (var hash in Hashes) {
					_writeString(writer, hash.Item1.FilePath);
					_writeString(writer, hash.Item1.RelativePath);
					writer.Write(hash.Item2.Length);
					writer.Write(hash.Item2);
				}

				// The writer is not disposed itself; the using block closes the file after this
				// flush.
				writer.Flush();
			}
		}

		// A string is its UTF-8 length, -1 for null, then its bytes.
		private static void _writeString(BinaryWriter writer, String text) {
			if (text == null) {
				writer.Write(-1);
				return;
			}

			Byte[] data = Encoding.UTF8.GetBytes(text);
			writer.Write(data.Length);
			writer.Write(data);
		}

		private static String _readString(IBinaryReader reader) {
			Int32 length = reader.Int32();
			return length < 0 ? null : Encoding.UTF8.GetString(reader.Bytes(length));
		}
	}
}

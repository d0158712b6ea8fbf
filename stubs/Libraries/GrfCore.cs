// Stand-in for the maker's GRF library: reads .grf/.gpf (version 0x200) and .rgz containers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Utilities.Services;

namespace GRF.Core {
	[Flags]
	public enum EntryType {
		File = 0x01,
		EncryptMixed = 0x02,
		EncryptHeader = 0x04,
		RemoveFile = 0x08,
		GrfEditorCrypted = 0x10
	}

	public enum GrfLoadOptions {
		Normal
	}

	public class FileEntry {
		public String RelativePath { get; set; }
		public Int32 NewSizeDecompressed { get; set; }
		public EntryType Flags { get; set; }
		internal Int32 SizeCompressed { get; set; }
		internal Int32 Offset { get; set; }
		internal Byte[] RawData { get; set; }
	}

	public class FileTable {
		private readonly Dictionary<String, FileEntry> _entries = new Dictionary<String, FileEntry>(StringComparer.OrdinalIgnoreCase);

		public IEnumerable<String> Files {
			get { return _entries.Keys; }
		}

		public FileEntry this[String relativePath] {
			get { return _entries[relativePath]; }
		}

		internal void Add(FileEntry entry) {
			_entries[entry.RelativePath] = entry;
		}
	}

	public class GrfHolder {
		private const Int32 _headerSize = 46;
		private readonly Stream _stream;

		public GrfHolder(String fileName, GrfLoadOptions options) {
			FileName = fileName;
			FileTable = new FileTable();

			if (Path.GetExtension(fileName).Equals(".rgz", StringComparison.OrdinalIgnoreCase)) {
				_readRgz();
				return;
			}

			_stream = File.OpenRead(fileName);
			try {
				_readGrf();
			}
			catch {
				_stream.Dispose();
				throw;
			}
		}

		public String FileName { get; private set; }
		public FileTable FileTable { get; private set; }

		private void _readGrf() {
			BinaryReader reader = new BinaryReader(_stream);

			if (EncodingService.ANSI.GetString(reader.ReadBytes(16)) != "Master of Magic\0")
				throw new InvalidDataException("Unrecognized container format: " + FileName);

			reader.ReadBytes(14);
			UInt32 tableOffset = reader.ReadUInt32();
			Int32 seed = reader.ReadInt32();
			Int32 count = reader.ReadInt32() - seed - 7;

			if (reader.ReadUInt32() != 0x200)
				throw new InvalidDataException("Only containers of version 0x200 are read: " + FileName);

			_stream.Position = _headerSize + tableOffset;
			Int32 sizeCompressed = reader.ReadInt32();
			reader.ReadInt32();
			BinaryReader table = new BinaryReader(new MemoryStream(_inflate(reader.ReadBytes(sizeCompressed))));

			for (Int32 i = 0; i < count; i++) {
				String name = _readName(table);
				FileEntry entry = new FileEntry { RelativePath = name, SizeCompressed = table.ReadInt32() };
				table.ReadInt32();
				entry.NewSizeDecompressed = table.ReadInt32();
				entry.Flags = (EntryType) table.ReadByte();
				entry.Offset = table.ReadInt32();

				if ((entry.Flags & EntryType.File) == EntryType.File)
					FileTable.Add(entry);
			}
		}

		private void _readRgz() {
			using (BinaryReader reader = new BinaryReader(new GZipStream(File.OpenRead(FileName), CompressionMode.Decompress))) {
				Char type;

				while ((type = (Char) reader.ReadByte()) != 'e') {
					String name = EncodingService.ANSI.GetString(reader.ReadBytes(reader.ReadByte())).TrimEnd('\0');

					if (type == 'f') {
						Byte[] data = reader.ReadBytes(reader.ReadInt32());
						FileTable.Add(new FileEntry { RelativePath = name, NewSizeDecompressed = data.Length, Flags = EntryType.File, RawData = data });
					}
					else if (type != 'd') {
						throw new InvalidDataException("Unrecognized record in " + FileName);
					}
				}
			}
		}

		private static String _readName(BinaryReader reader) {
			List<Byte> name = new List<Byte>();
			Byte b;

			while ((b = reader.ReadByte()) != 0)
				name.Add(b);

			return EncodingService.ANSI.GetString(name.ToArray());
		}

		private static Byte[] _inflate(Byte[] zlib) {
			// Skips the two bytes of the zlib header; DeflateStream reads the raw stream after it.
			using (DeflateStream deflate = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 2), CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream()) {
				deflate.CopyTo(output);
				return output.ToArray();
			}
		}

		public Byte[] GetDecompressedData(FileEntry entry) {
			if (entry.RawData != null)
				return entry.RawData;

			if ((entry.Flags & (EntryType.EncryptMixed | EntryType.EncryptHeader)) != 0)
				throw new NotSupportedException("Encrypted entries cannot be read: " + entry.RelativePath);

			Byte[] data = new Byte[entry.SizeCompressed];

			lock (_stream) {
				_stream.Position = _headerSize + (UInt32) entry.Offset;
				if (_stream.Read(data, 0, data.Length) != data.Length)
					throw new EndOfStreamException(entry.RelativePath);
			}

			return _inflate(data);
		}

		public void Close() {
			if (_stream != null)
				_stream.Dispose();
		}
	}
}

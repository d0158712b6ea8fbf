using System;
using System.IO;
using GRF.FileFormats;
using GRF.IO;
using Utilities.Services;

namespace TKHashTool.Core.FileFormats {
	public class HashObjectHeader : FileHeader {
		/// <summary>
		/// Creates a new <c>HashObjectHeader</c> instance, and reads the necessary data.
		/// </summary>
		/// <param name="data">Data to read.</param>
		public HashObjectHeader(IBinaryReader data) {
			// The first 4 bytes must be "TKHO", otherwise the file is rejected before the version
			// bytes are read.
			Magic = data.StringANSI(4);

			if (Magic != "TKHO")
				throw new FileFormatException("Unrecognized file format (TKHO).");

			// Each version is one byte, so the header is 6 bytes in total.
			MajorVersion = data.Byte();
			MinorVersion = data.Byte();
		}

		/// <summary>
		/// Creates a new <c>HashObjectHeader</c> instance, initialized with the default values.
		/// </summary>
		public HashObjectHeader() {
			Magic = "TKHO";
			MajorVersion = 1;
			MinorVersion = 0;
		}

		/// <summary>
		/// Write the header.
		/// </summary>
		/// <param name="stream">Stream.</param>
		public void Write(Stream stream) {
			// The 4-byte length holds only while Magic stays four ANSI characters; a different
			// length would shift the version bytes.
			Byte[] magicData = EncodingService.ANSI.GetBytes(Magic);
			stream.Write(magicData, 0, magicData.Length);
			stream.WriteByte(MajorVersion);
			stream.WriteByte(MinorVersion);
		}
	}
}

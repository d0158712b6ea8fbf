// Stand-in for the maker's GRF library: binary reading, paths, file headers, images and threads.
using System;
using System.IO;
using System.Threading;
using Utilities.Services;

namespace GRF.IO {
	public interface IBinaryReader {
		String StringANSI(Int32 length);
		Byte Byte();
		Int32 Int32();
		Byte[] Bytes(Int32 count);
	}

	/// <summary>Reads little-endian values from a byte array, front to back.</summary>
	public class ByteReader : IBinaryReader {
		private readonly Byte[] _data;
		private Int32 _position;

		public ByteReader(Byte[] data) {
			_data = data;
		}

		public String StringANSI(Int32 length) {
			return EncodingService.ANSI.GetString(Bytes(length));
		}

		public Byte Byte() {
			return Bytes(1)[0];
		}

		public Int32 Int32() {
			return BitConverter.ToInt32(Bytes(4), 0);
		}

		public Byte[] Bytes(Int32 count) {
			if (count < 0 || _position + count > _data.Length)
				throw new EndOfStreamException();

			Byte[] bytes = new Byte[count];
			Buffer.BlockCopy(_data, _position, bytes, 0, count);
			_position += count;
			return bytes;
		}
	}

	public static class GrfPath {
		public static String Combine(String path1, String path2) {
			return Path.Combine(path1, path2);
		}

		public static void CreateDirectoryFromFile(String file) {
			String directory = Path.GetDirectoryName(file);
			if (!String.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);
		}
	}
}

namespace GRF.FileFormats {
	public class FileHeader {
		public String Magic { get; set; }
		public Byte MajorVersion { get; set; }
		public Byte MinorVersion { get; set; }
	}
}

namespace GRF.Image {
	public enum GrfImageType {
		NotEvaluated,
		NotEvaluatedPng
	}

	/// <summary>Holds encoded image data; TokeiLibrary's Cast decodes it.</summary>
	public class GrfImage {
		/// <summary>The size and type are worked out from the data when it is decoded.</summary>
		public GrfImage(ref Byte[] data, Int32 width = -1, Int32 height = -1, GrfImageType type = GrfImageType.NotEvaluated) {
			Data = data;
		}

		public Byte[] Data { get; private set; }
	}
}

namespace GRF.Threading {
	public interface IProgress {
		Single Progress { get; set; }
		Boolean IsCancelling { get; set; }
		Boolean IsCancelled { get; set; }
		void CancelOperation();
	}

	/// <summary>Runs an action on its own thread and raises ProgressUpdate every interval until it ends.</summary>
	public class GrfThread {
		private readonly Action _action;
		private readonly Int32 _interval;
		private readonly Boolean _isBackground;
		private readonly Boolean _catchExceptions;

		public GrfThread(Action action, IProgress progress, Int32 interval = 50, Object state = null, Boolean isBackground = false, Boolean catchExceptions = false) {
			_action = action;
			Progress = progress;
			_interval = interval;
			State = state;
			_isBackground = isBackground;
			_catchExceptions = catchExceptions;
		}

		public event Action<Object> ProgressUpdate;

		public IProgress Progress { get; private set; }
		public Object State { get; private set; }
		public Exception Error { get; private set; }

		/// <summary>Starts the action and calls finished on the worker thread once it has ended.</summary>
		public void Start(Action finished) {
			new Thread(() => {
				using (new Timer(_ => {
					Action<Object> update = ProgressUpdate;
					if (update != null) update(State);
				}, null, 0, _interval)) {
					try {
						_action();
					}
					catch (Exception err) {
						if (!_catchExceptions) Error = err;
					}
				}

				finished();
			}) { IsBackground = _isBackground }.Start();
		}
	}
}

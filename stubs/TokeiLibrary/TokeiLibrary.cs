// Stand-in for the maker's TokeiLibrary: resources, shell icons, dispatching and image decoding.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GRF.Image;

namespace TokeiLibrary {
	public static class ApplicationManager {
		/// <summary>An embedded resource of the program, by its file name.</summary>
		public static Byte[] GetResource(String name) {
			using (Stream stream = Assembly.GetEntryAssembly().GetManifestResourceStream(name)) {
				if (stream == null)
					throw new FileNotFoundException("Resource not found: " + name);

				MemoryStream data = new MemoryStream();
				stream.CopyTo(data);
				return data.ToArray();
			}
		}

		public static void Shutdown() {
			Environment.Exit(0);
		}
	}

	/// <summary>The Windows shell's icon for a file extension.</summary>
	public static class IconReader {
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct ShFileInfo {
			public IntPtr hIcon;
			public Int32 iIcon;
			public UInt32 dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public String szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public String szTypeName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(String path, UInt32 attributes, ref ShFileInfo info, UInt32 size, UInt32 flags);

		[DllImport("user32.dll")]
		private static extern Boolean DestroyIcon(IntPtr icon);

		public static System.Drawing.Icon GetFileIcon(String extension, Boolean small) {
			// SHGFI_ICON | SHGFI_USEFILEATTRIBUTES, with SHGFI_SMALLICON for the small size.
			const UInt32 flags = 0x100 | 0x10;
			ShFileInfo info = new ShFileInfo();
			SHGetFileInfo("file" + extension, 0x80, ref info, (UInt32) Marshal.SizeOf(info), small ? flags | 0x1 : flags);

			if (info.hIcon == IntPtr.Zero)
				throw new InvalidOperationException("No icon for " + extension);

			System.Drawing.Icon icon = (System.Drawing.Icon) System.Drawing.Icon.FromHandle(info.hIcon).Clone();
			DestroyIcon(info.hIcon);
			return icon;
		}
	}

	public static class Extensions {
		/// <summary>Runs the action on the object's dispatcher thread.</summary>
		public static void Dispatch<T>(this T item, Action<T> action) where T : DispatcherObject {
			item.Dispatcher.Invoke(new Action(() => action(item)));
		}

		public static T FindParentControl<T>(this DependencyObject item) where T : DependencyObject {
			DependencyObject parent = item;

			while ((parent = (parent is Visual ? VisualTreeHelper.GetParent(parent) : null) ?? LogicalTreeHelper.GetParent(parent)) != null) {
				if (parent is T)
					return (T) parent;
			}

			return null;
		}

		/// <summary>Decodes the image data into a WPF image.</summary>
		public static T Cast<T>(this GrfImage image) where T : class {
			BitmapFrame frame = BitmapFrame.Create(new MemoryStream(image.Data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
			frame.Freeze();
			return frame as T;
		}
	}
}

namespace TokeiLibrary.Paths {
	public static class TkPathRequest {
		/// <summary>Asks for a folder; the arguments are pairs of option and value ("selectedPath", start). Null on cancel.</summary>
		public static String Folder(String[] options) {
			using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog()) {
				for (Int32 i = 0; i + 1 < options.Length; i += 2) {
					if (options[i] == "selectedPath")
						dialog.SelectedPath = options[i + 1];
				}

				return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
			}
		}
	}
}

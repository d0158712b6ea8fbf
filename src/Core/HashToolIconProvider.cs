/*
 * Supplies small and large file-type icons as BitmapSource, keyed by extension and cached in two
 * static dictionaries. Each getter loads and stores an icon on its first miss, then reads it back
 * from the dictionary. Small icons for a set of known extensions come from bundled PNG resources.
 * Any other extension, and every large icon, is built from the shell icon that IconReader returns,
 * saved as PNG bytes. If loading fails, the "pal.png" resource is cached in its place, so that
 * extension is never loaded again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using GRF.Image;
using TokeiLibrary;
using Utilities.Extension;
using ErrorManager;
using System.Drawing.Imaging;

namespace TKHashTool.Core {
	public class HashToolIconProvider {
		/// <summary>
		/// Small icons keyed by the extension with its leading dot, e.g. ".gnd", or "" for a name
		/// with no extension.
		/// </summary>
		private static readonly Dictionary<String, BitmapSource> _associatedExtensions = new Dictionary<String, BitmapSource>();
		private static readonly Dictionary<String, BitmapSource> _associatedLargeExtensions = new Dictionary<String, BitmapSource>();

		/// <summary>
		/// The key is the lowercased extension, e.g. "Map.GND" gives ".gnd". The loader always adds
		/// that key, even when it fails, so the indexer below finds it.
		/// </summary>
		public static BitmapSource GetLargeIcon(String file) {
			String extension = Path.GetExtension(file).ToLower();

			if (!_associatedLargeExtensions.ContainsKey(extension))
				_loadLargeExtension(extension);

			return _associatedLargeExtensions[extension];
		}

		public static BitmapSource GetIcon(String file) {
			// A null result from GetExtension is mapped to "", because a Dictionary cannot take a
			// null key.
			String extension = file.GetExtension() ?? "";

			if (!_associatedExtensions.ContainsKey(extension))
				_loadExtension(extension);

			return _associatedExtensions[extension];
		}

		private static void _loadExtension(String extension) {
			Byte[] data;
			GrfImage grfImage;

			try {
				// Matching is exact, so these cases apply only to keys with a leading dot in this
				// letter case.
				switch (extension) {
					case ".pal":
						data = ApplicationManager.GetResource("pal.png");
						grfImage = new GrfImage(ref data);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".gnd":
					case ".rsw":
					case ".gat":
					case ".rsm":
					case ".lua":
					case ".lub":
					case ".imf":
					case ".xml":
					case ".str":
						// The resource name is built from the extension without its dot, e.g.
						// ".lua" gives "file_lua.png".
						data = ApplicationManager.GetResource("file_" + extension.Substring(1) + ".png");
						grfImage = new GrfImage(ref data);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".x":
						data = ApplicationManager.GetResource("error16.png");
						grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".syn":
						data = ApplicationManager.GetResource("syn-16.png");
						grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".grf":
						data = ApplicationManager.GetResource("grf-16.png");
						grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".gpf":
						data = ApplicationManager.GetResource("gpf-16.png");
						grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					case ".rgz":
						data = ApplicationManager.GetResource("rgz-16.png");
						grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
					default:
						// Unlisted extensions ask the shell for the icon; this loader passes true
						// where the large loader passes false.
						using (System.Drawing.Icon icon = IconReader.GetFileIcon(extension, true))
						using (var bmp = icon.ToBitmap())
						using (MemoryStream ms = new MemoryStream()) {
							bmp.Save(ms, ImageFormat.Png);
							// GetBuffer returns the stream's internal array, which can hold unused
							// bytes after the written PNG data. The array is kept after the stream
							// is disposed.
							data = ms.GetBuffer();
						}

						grfImage = new GrfImage(ref data);
						_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
						break;
				}
			}
			catch {
				// Backup icon.
				data = ApplicationManager.GetResource("pal.png");
				// The fallback still stores an entry under the key, which the getter's indexer
				// needs.
				grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
				_associatedExtensions.Add(extension, grfImage.Cast<BitmapSource>());
			}
		}

		/// <summary>
		/// There are no bundled resources here: every extension goes through the shell icon, with
		/// the same "pal.png" fallback.
		/// </summary>
		private static void _loadLargeExtension(String extension) {
			Byte[] data;

			try {
				using (System.Drawing.Icon icon = IconReader.GetFileIcon(extension, false))
				using (var bmp = icon.ToBitmap())
				using (MemoryStream ms = new MemoryStream()) {
					bmp.Save(ms, ImageFormat.Png);
					data = ms.GetBuffer();
				}

				GrfImage grfImage = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
				_associatedLargeExtensions.Add(extension, grfImage.Cast<BitmapSource>());
			}
			catch {
				// Backup icon.
				data = ApplicationManager.GetResource("pal.png");
				GrfImage largeIcon = new GrfImage(ref data, -1, -1, GrfImageType.NotEvaluatedPng);
				_associatedLargeExtensions.Add(extension, largeIcon.Cast<BitmapSource>());
			}
		}
	}
}

/*
 * Wraps one path-and-hash pair as display-ready properties for a list: icon objects chosen by file
 * extension, the name to show, the hash as text and the full path. When the path has an inner
 * relative part, the outer file's icon goes to ContainerImage and the inner file's icon to
 * DataImage; otherwise only DataImage is set. Any exception while building is passed to the error
 * handler as a warning.
 */
using System;
using ErrorManager;
using Utilities;
using Utilities.Extension;

namespace TKHashTool.Core.FileFormats
{
    public class HashObjectItemView
    {
        public HashObjectItemView(Utilities.Extension.Tuple<TkPath, byte[]> info)
        {
            try
            {
                OriginalData = info;
                if (info.Item1.RelativePath == null)
                {
                    DataImage = HashToolIconProvider.GetIcon(info.Item1.FilePath.GetExtension() ?? "");
                }
                else
                {
                    ContainerImage = HashToolIconProvider.GetIcon(info.Item1.FilePath.GetExtension() ?? "");
                    DataImage = HashToolIconProvider.GetIcon(info.Item1.RelativePath.GetExtension() ?? "");
                }

                // Entries inside a container show their inner relative path; standalone files show
                // their file path.
                FileName = info.Item1.RelativePath ?? info.Item1.FilePath;

                Hash = Methods.ByteArrayToString(info.Item2);
                FullPath = info.Item1.GetFullPath();
                // DisplayFullPath starts as FullPath but has its own setter, so it can be changed
                // without affecting FullPath or the tooltip.
                DisplayFullPath = FullPath;
                RawHash = info.Item2;
            }
            catch (Exception err)
            {
                // The exception is not rethrown, so the object still exists; OriginalData is kept,
                // but properties after the failing step stay unset.
                ErrorHandler.HandleException(err, ErrorLevel.Warning);
            }
            
        }

        public byte[] RawHash { get; set; }
        public string FullPath { get; set; }
        public string DisplayFullPath { get; set; }

        public string Hash { get; set; }
        public object DataImage { get; set; }
        public object ContainerImage { get; set; }
        public string FileName { get; set; }
        public Utilities.Extension.Tuple<TkPath, byte[]> OriginalData { get; private set; }

        public string ExtensionContainer
        {
            get { return OriginalData.Item1.FilePath.GetExtension(); }
        }
        public string ExtensionFile
        {
            // Unlike ExtensionContainer, this reads the extension of the combined full path rather
            // than the outer file path.
            get { return OriginalData.Item1.GetFullPath().GetExtension(); }
        }
        public string ToolTipFullPath
        {
            get { return FullPath; }
        }
        public string ToolTipHash
        {
            get { return Hash; }
        }

        public bool Default
        {
            get
            {
                return true;
            }
        }


        public override string ToString()
        {
            // Tab-separated path and hash, one entry per line when several are joined.
            return FullPath + "\t" + Hash;
        }
    }
}

/*
 * Decides from the extension whether a file is worth compressing. An empty name gives false, a
 * name without an extension gives true, and any extension in a fixed case-insensitive set of
 * already-packed formats gives false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace EZLink.Services
{
    public static class CompressionHelper
    {
        private static readonly HashSet<string> _alreadyCompressedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".rar", ".7z", ".gz", ".tar", ".bz2", ".xz", ".cab", ".iso",
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".avif",
            ".mp3", ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4a",
            ".docx", ".xlsx", ".pptx", ".vsdx", ".odt", ".ods", ".odp",
            ".pdf", ".apk", ".ipa", ".jar", ".nupkg", ".appx", ".msix"
        };

        public static bool IsCompressible(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            string ext = Path.GetExtension(fileName);
            // A name such as README has no extension and is treated as compressible; "photo.JPG"
            // matches ".jpg" and is not.
            if (string.IsNullOrEmpty(ext)) return true;
            return !_alreadyCompressedExtensions.Contains(ext);
        }
    }
}

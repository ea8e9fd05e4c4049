using System;
using System.IO;
using Veldabex.ConfigurationSections;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The file libraries of a mandator.
    /// </summary>
    public class BOLibrary
    {
        /// <summary>
        /// The kind of library; the number is the procedures' libraryType_id.
        /// </summary>
        public enum LibraryType
        {
            Library = 1,
            Documents = 2
        }

        /// <summary>
        /// The mandator's folder of the library on disk: the content folder's file path and the
        /// mandator's id below it (Guid.Empty: the master mandator's folder).
        /// </summary>
        public static string GetMaterialFolderAsUnc(LibraryType libraryType, Guid mandatorId)
        {
            var folders = VeldabexConfiguration.ContentFolders;
            var folder = folders == null ? null : (libraryType == LibraryType.Documents ? folders.Documents : folders.Library);
            return Path.Combine(folder == null ? string.Empty : folder.FilePath ?? string.Empty, mandatorId.ToString());
        }
    }
}

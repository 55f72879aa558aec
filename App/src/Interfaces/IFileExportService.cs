using System.Collections.Generic;

namespace App.Interfaces
{
    public interface IFileExportService
    {
        /// <summary>
        /// Each export method returns the path of the archive or copy it creates.
        /// </summary>
        string ExportDirectoryToZip(string exportName, string sourceDirectoryPath);
        string ExportSubdirectoriesToZip(string exportName, string baseDirectoryPath, IReadOnlyList<string> subdirectoryNames);
        string CreateLogFileCopy(string logsFolderPath, string fileName);
        void DeleteIfExists(string filePath);
    }
}

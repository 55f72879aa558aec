/*
 * Builds zip archives and temporary log copies under the system temp folder and returns their
 * paths for the caller to use and later remove. A whole directory is zipped with its own folder as
 * the root entry. Selected subdirectories are first copied into a staging folder, that folder is
 * zipped without its own name, and it is deleted afterwards. Log copies go into a uniquely named
 * folder with a fixed prefix, which DeleteIfExists recognises so that it removes the folder along
 * with the file.
 */
namespace App.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using global::App.Interfaces;
using Serilog;

public sealed class FileExportService : IFileExportService
{
    private readonly ILogger _logger;

    public FileExportService(ILogger logger)
    {
        _logger = logger;
    }

    public string ExportDirectoryToZip(string exportName, string sourceDirectoryPath)
    {
        if (!Directory.Exists(sourceDirectoryPath))
        {
            throw new DirectoryNotFoundException($"Директория не найдена: {sourceDirectoryPath}");
        }

        // The name carries a timestamp down to milliseconds, in the form
        // MonitoringAgent_<exportName>_yyyyMMdd_HHmmssfff.zip. A leftover file with the same name
        // is deleted because CreateFromDirectory fails when the target already exists.
        var zipPath = BuildZipPath(exportName);
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        // With includeBaseDirectory set to true, the source folder's own name becomes the top
        // entry inside the archive.
        ZipFile.CreateFromDirectory(sourceDirectoryPath, zipPath, CompressionLevel.Optimal, includeBaseDirectory: true);

        LogZipCreated(exportName, zipPath, null);
        return zipPath;
    }

    public string ExportSubdirectoriesToZip(
        string exportName,
        string baseDirectoryPath,
        IReadOnlyList<string> subdirectoryNames)
    {
        if (subdirectoryNames == null || subdirectoryNames.Count == 0)
        {
            throw new ArgumentException("Список подкаталогов для выгрузки не может быть пустым.", nameof(subdirectoryNames));
        }

        if (!Directory.Exists(baseDirectoryPath))
        {
            throw new DirectoryNotFoundException($"Директория не найдена: {baseDirectoryPath}");
        }

        // The staging folder and the zip share one timestamped name. The zip therefore sits beside
        // the folder as <stagingPath>.zip and survives the cleanup in finally.
        var stagingPath = Path.Combine(
            Path.GetTempPath(),
            $"MonitoringAgent_{exportName}_{DateTime.Now:yyyyMMdd_HHmmssfff}");

        Directory.CreateDirectory(stagingPath);

        try
        {
            foreach (var subdirectoryName in subdirectoryNames)
            {
                var sourceSubdir = Path.Combine(baseDirectoryPath, subdirectoryName);
                var destinationSubdir = Path.Combine(stagingPath, subdirectoryName);
                // A missing subdirectory makes CopyDirectory throw. The finally block still
                // deletes the staging folder, and no zip is produced.
                CopyDirectory(sourceSubdir, destinationSubdir, recursive: true);
            }

            var zipPath = $"{stagingPath}.zip";
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // With includeBaseDirectory set to false, each copied subdirectory becomes a top-level
            // entry in the archive.
            ZipFile.CreateFromDirectory(stagingPath, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);

            LogZipCreated(exportName, zipPath, subdirectoryNames);
            return zipPath;
        }
        finally
        {
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(stagingPath, recursive: true);
            }
        }
    }

    public string CreateLogFileCopy(string logsFolderPath, string fileName)
    {
        if (!Directory.Exists(logsFolderPath))
        {
            throw new DirectoryNotFoundException($"Директория логов не найдена: {logsFolderPath}");
        }

        var sourceLogPath = Path.Combine(logsFolderPath, fileName);
        if (!File.Exists(sourceLogPath))
        {
            throw new FileNotFoundException($"Файл лога не найден: {sourceLogPath}");
        }

        // A unique folder lets the copy keep the original file name without clashing with other
        // copies.
        var tempFolder = Path.Combine(
            Path.GetTempPath(),
            $"MonitoringAgent_log_{Guid.NewGuid():N}");

        Directory.CreateDirectory(tempFolder);

        var tempLogPath = Path.Combine(tempFolder, fileName);
        File.Copy(sourceLogPath, tempLogPath, overwrite: true);

        return tempLogPath;
    }

    public void DeleteIfExists(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            return;
        }

        var directoryPath = Path.GetDirectoryName(filePath);
        File.Delete(filePath);

        // The containing folder is removed only when its name has the log-copy prefix. Deleting a
        // zip or any other file leaves its folder in place.
        if (!string.IsNullOrEmpty(directoryPath)
            && Directory.Exists(directoryPath)
            && Path.GetFileName(directoryPath).StartsWith("MonitoringAgent_log_", StringComparison.Ordinal))
        {
            Directory.Delete(directoryPath, recursive: true);
        }
    }

    private void LogZipCreated(string exportName, string zipPath, IReadOnlyList<string> subdirectoryNames)
    {
        var fileInfo = new FileInfo(zipPath);
        // A null or empty subdirectory list selects the shorter message. Size is logged in KB, so
        // 2048 bytes appears as 2.00.
        if (subdirectoryNames == null || subdirectoryNames.Count == 0)
        {
            _logger.Information(
                "[FileExportService] Export created: {ExportName}, path: {ZipPath}, size: {SizeKb:F2} KB",
                exportName,
                fileInfo.FullName,
                fileInfo.Length / 1024d);
        }
        else
        {
            _logger.Information(
                "[FileExportService] Export created: {ExportName}, directories: {Directories}, path: {ZipPath}, size: {SizeKb:F2} KB",
                exportName,
                string.Join(", ", subdirectoryNames),
                fileInfo.FullName,
                fileInfo.Length / 1024d);
        }
    }

    private static string BuildZipPath(string exportName)
    {
        return Path.Combine(
            Path.GetTempPath(),
            $"MonitoringAgent_{exportName}_{DateTime.Now:yyyyMMdd_HHmmssfff}.zip");
    }

    private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException($"Директория не найдена: {dir.FullName}");
        }

        // Subdirectories are listed before the destination is created, so a destination inside the
        // source is not picked up and copied into itself.
        var subdirectories = dir.GetDirectories();

        Directory.CreateDirectory(destinationDir);

        foreach (var file in dir.GetFiles())
        {
            var tempPath = Path.Combine(destinationDir, file.Name);
            // CopyTo without overwrite throws if a file with that name already exists at the
            // destination.
            file.CopyTo(tempPath);
        }

        if (!recursive)
        {
            return;
        }

        foreach (var subdir in subdirectories)
        {
            var tempPath = Path.Combine(destinationDir, subdir.Name);
            CopyDirectory(subdir.FullName, tempPath, recursive: true);
        }
    }
}

/*
 * The constructor computes the data and logs folder paths once and keeps them as read-only
 * properties. A root that is null, empty or only whitespace counts as absent and falls back to the
 * default. The data folder is nested two levels deep under data, and the logs folder sits directly
 * under the root. The results of the two creation attempts are not checked, so both paths are
 * exposed even if creating a folder failed.
 */
namespace App.Services;

using System;
using System.IO;
using global::App.Helpers;
using global::App.Interfaces;
using Serilog;

/// <summary>
/// Folders under CommonApplicationData's VersionControl folder, or under the given root; both
/// are created on construction.
/// </summary>
public sealed class UpdaterPathService : IUpdaterPathService
{
    public UpdaterPathService(ILogger logger, string rootFolderPath = null)
    {
        var rootFolder = string.IsNullOrWhiteSpace(rootFolderPath)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VersionControl")
            : rootFolderPath;

        DataFolderPath = Path.Combine(
            rootFolder,
            "data",
            "Braleria.Services.MonitoringAgent"
        );
        ServiceLogsFolderPath = Path.Combine(rootFolder, "logs");

        DirectoryHelper.TryCreateDirectoryWithFullAccess(DataFolderPath, logger);
        DirectoryHelper.TryCreateDirectoryWithFullAccess(ServiceLogsFolderPath, logger);
    }

    /// <summary>
    /// Fixed at construction; the path is not re-checked or recreated later.
    /// </summary>
    public string DataFolderPath { get; }

    public string ServiceLogsFolderPath { get; }
}

/*
 * Checks helper and service rules used by the agent: how requested config folder names resolve
 * against the folders on disk, which names are refused, how folders are zipped and log files
 * copied for export, how repeated warnings are throttled, and that stored items keep their type
 * and status as names. Each file-system test builds its own temporary tree with TempFolder and
 * deletes it at the end. The last test goes through TestAgent and then reads the database file
 * directly with SQLite.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using App.Enums;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Services;

namespace App.Tests;

public class RulesTests
{
    /// <summary>
    /// Collects every Serilog event in memory so a test can count them and read their properties
    /// afterwards.
    /// </summary>
    private sealed class Sink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();

        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    /// <summary>
    /// Creates a fresh temporary root with one subfolder per name. Each subfolder holds a
    /// settings.json whose text is that subfolder's name, so content shows which folder a file came
    /// from. The caller must delete the returned root.
    /// </summary>
    private static string TempFolder(params string[] subfolders)
    {
        var root = Directory.CreateTempSubdirectory("rules-test-").FullName;
        foreach (var subfolder in subfolders)
        {
            Directory.CreateDirectory(Path.Combine(root, subfolder));
            File.WriteAllText(Path.Combine(root, subfolder, "settings.json"), subfolder);
        }

        return root;
    }

    [Fact]
    public void ConfigDirectoryNamesMatchExactlyThenWithoutLeadingDotThenByOnePartialMatch()
    {
        var root = TempFolder("Alpha", "AlphaBeta", "icloud-s");

        // "alpha" matches Alpha regardless of case, and ".icloud-s" matches once its leading dot
        // is dropped. "Beta" has no exact match, so it falls to the single folder containing it,
        // AlphaBeta.
        var resolved = IikoPathsHelper.ResolveConfigDirectoryNames(root, new[] { "alpha", ".icloud-s", "Beta" });

        // Results keep the request order and the folders' own spelling.
        Assert.Equal(new[] { "Alpha", "icloud-s", "AlphaBeta" }, resolved);
        Directory.Delete(root, true);
    }

    [Fact]
    public void AmbiguousOrUnknownConfigDirectoryFailsListingWhatIsThere()
    {
        var root = TempFolder("Alpha", "AlphaBeta", "icloud-s");

        // "lph" partly matches both Alpha and AlphaBeta, so it is ambiguous, and "zzz" matches
        // nothing. Both throw instead of picking a folder.
        var ambiguous = Assert.Throws<DirectoryNotFoundException>(() => IikoPathsHelper.ResolveConfigDirectoryNames(root, new[] { "lph" }));
        var unknown = Assert.Throws<DirectoryNotFoundException>(() => IikoPathsHelper.ResolveConfigDirectoryNames(root, new[] { "zzz" }));

        // The ambiguous message lists only the candidates, while the unknown one lists every
        // folder under the root.
        Assert.Contains("Alpha, AlphaBeta", ambiguous.Message);
        Assert.Contains("Alpha, AlphaBeta, icloud-s", unknown.Message);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each name holds a path separator or a parent step and so could point outside its folder.
    /// Both the folder-name normalizer and the log-file-name check must throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("../secret")]
    [InlineData("a/b")]
    [InlineData("..")]
    public void NamesWithSeparatorsOrParentStepsAreRefused(string name)
    {
        Assert.Throws<ArgumentException>(() => IikoPathsHelper.NormalizeDirectoryNames(new[] { name }));
        Assert.Throws<ArgumentException>(() => IikoPathsHelper.ValidateLogFileName(name));
    }

    [Fact]
    public void ExportZipsAWholeFolderOrTheChosenSubfolders()
    {
        var root = TempFolder("one", "two", "three");
        var export = new FileExportService(new LoggerConfiguration().CreateLogger());

        var whole = export.ExportDirectoryToZip("whole", root);
        var chosen = export.ExportSubdirectoriesToZip("chosen", root, new[] { "one", "three" });

        using (var zip = ZipFile.OpenRead(whole))
            Assert.Equal(3, zip.Entries.Count(entry => entry.FullName.EndsWith("settings.json")));
        using (var zip = ZipFile.OpenRead(chosen))
            Assert.Equal(new[] { "one/settings.json", "three/settings.json" }, zip.Entries.Select(entry => entry.FullName).Order());
        File.Delete(whole);
        File.Delete(chosen);
        Directory.Delete(root, true);
    }

    [Fact]
    public void ExportOfAMissingSubfolderFailsAndRemovesItsStagingFolder()
    {
        var root = TempFolder("one");
        // A unique export name lets the check below find only this test's staging folders in the
        // shared temp directory.
        var exportName = "missing" + Guid.NewGuid().ToString("N");
        var export = new FileExportService(new LoggerConfiguration().CreateLogger());

        // One requested subfolder exists and one does not, and the whole export fails rather than
        // zipping only the one that exists.
        Assert.Throws<DirectoryNotFoundException>(() => export.ExportSubdirectoriesToZip(exportName, root, new[] { "one", "absent" }));

        // No MonitoringAgent_ staging folder for this export may remain in the temp directory
        // after the failure.
        Assert.Empty(Directory.GetFileSystemEntries(Path.GetTempPath(), $"MonitoringAgent_{exportName}_*"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void LogCopyAndItsTemporaryFolderAreRemovedByDeleteIfExists()
    {
        var root = TempFolder("logs");
        var export = new FileExportService(new LoggerConfiguration().CreateLogger());

        var copy = export.CreateLogFileCopy(Path.Combine(root, "logs"), "settings.json");
        Assert.Equal("logs", File.ReadAllText(copy));

        // Deleting the copy also removes the folder made for it, while the source file stays where
        // it was.
        export.DeleteIfExists(copy);

        Assert.False(Directory.Exists(Path.GetDirectoryName(copy)));
        Assert.True(File.Exists(Path.Combine(root, "logs", "settings.json")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ThrottledLogWritesOncePerIntervalThenTellsHowManyItHeldBack()
    {
        var sink = new Sink();
        var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        var key = Guid.NewGuid().ToString();

        // With a 300 ms interval, the first of three quick calls is written and the other two are
        // held back. After 400 ms the interval has passed, so the fourth call is written with
        // SuppressedCount 2.
        for (var i = 0; i < 3; i++)
            ThrottledLog.Warning(logger, key, TimeSpan.FromMilliseconds(300), null, "Failed {Name}", "x");
        Thread.Sleep(400);
        ThrottledLog.Warning(logger, key, TimeSpan.FromMilliseconds(300), null, "Failed {Name}", "x");

        Assert.Equal(2, sink.Events.Count);
        Assert.False(sink.Events[0].Properties.ContainsKey("SuppressedCount"));
        Assert.Equal("2", sink.Events[1].Properties["SuppressedCount"].ToString());
    }

    [Fact]
    public void StoredItemKeepsItsTypeAndStatusByName()
    {
        using var agent = new TestAgent();
        // The status is Failed rather than the default New, to show the given status is the one
        // saved.
        var stored = agent.Store(StorageItemType.PerformanceMetric, new { Value = 1 }, StorageItemStatus.Failed);

        var read = Assert.Single(agent.Items(StorageItemType.PerformanceMetric));
        Assert.Equal((stored.Id, StorageItemStatus.Failed, stored.JsonData), (read.Id, read.Status, read.JsonData));

        // The raw table holds enum names, not numbers, so renaming a StorageItemType or
        // StorageItemStatus member would stop matching rows already stored.
        var database = Path.Combine(agent.Resolve<IUpdaterPathService>().DataFolderPath, "appdata.db");
        using var connection = new SqliteConnection($"Data Source={database}");
        connection.Open();
        using var command = new SqliteCommand("SELECT Type, Status FROM StorageItems", connection);
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal(("PerformanceMetric", "Failed"), (reader.GetString(0), reader.GetString(1)));
    }
}

namespace App.Interfaces
{
    /// <summary>
    /// Folders that the agent shares with the updater: its data (the database and the config
    /// file) and the updater's logs.
    /// </summary>
    public interface IUpdaterPathService
    {
        string DataFolderPath { get; }
        string ServiceLogsFolderPath { get; }
    }
}

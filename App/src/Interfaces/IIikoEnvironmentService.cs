/*
 * Looks up the iiko plugin, plugin-config and log folder paths as strings.
 */
namespace App.Interfaces
{
    public interface IIikoEnvironmentService
    {
        string TryGetInstalledPluginsFolder();
        string TryGetPluginConfigsFolder();
        string TryGetIikoLogsFolder();
    }
}

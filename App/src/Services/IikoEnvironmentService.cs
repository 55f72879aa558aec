/*
 * Locates folders of the front installation named by the path constants. The plugins folder comes
 * from a fixed list of Program Files candidates. The PluginConfigs and Logs folders come from a
 * CashServer folder found in a user's roaming profile. Each lookup returns null when nothing
 * exists.
 */
namespace App.Services;

using System;
using System.IO;
using System.Linq;
using global::App.Interfaces;
using Serilog;

public sealed class IikoEnvironmentService : IIikoEnvironmentService
{
    private const string IikoCashServerRelativePath = @"AppData\Roaming\iiko\CashServer";
    private const string IikoPluginConfigsFolderName = "PluginConfigs";
    private const string IikoLogsFolderName = "Logs";
    private const string UsersFolderName = "Users";
    private const string IikoFrontPath = @"iiko\iikoRMS\Front.Net\Plugins";
    private const string SyrveFrontPath = @"iiko\SyrveRMS\Front.Net\Plugins";

    private readonly ILogger _logger;

    public IikoEnvironmentService(ILogger logger)
    {
        _logger = logger;
    }

    public string TryGetInstalledPluginsFolder()
    {
        try
        {
            // The first existing candidate wins. The SyrveFrontPath entries take precedence over
            // the IikoFrontPath ones, and within each group the native Program Files entry comes
            // before the x86 one.
            return GetComponentFolderPathList().FirstOrDefault(Directory.Exists);
        }
        catch (Exception ex)
        {
            // Any exception while building or probing the list is logged and turned into null.
            _logger.Error(ex, "[IikoEnvironmentService] Ошибка поиска папки плагинов iikoFront: {Message}", ex.Message);
            return null;
        }
    }

    public string TryGetPluginConfigsFolder()
    {
        var cashServerFolder = TryResolveCashServerFolder();
        // A CashServer folder that lacks the requested subfolder also yields null.
        if (string.IsNullOrWhiteSpace(cashServerFolder))
        {
            return null;
        }

        var path = Path.Combine(cashServerFolder, IikoPluginConfigsFolderName);
        return Directory.Exists(path) ? path : null;
    }

    public string TryGetIikoLogsFolder()
    {
        var cashServerFolder = TryResolveCashServerFolder();
        if (string.IsNullOrWhiteSpace(cashServerFolder))
        {
            return null;
        }

        var path = Path.Combine(cashServerFolder, IikoLogsFolderName);
        return Directory.Exists(path) ? path : null;
    }

    private string TryResolveCashServerFolder()
    {
        var cashServerFolders = SearchCashServerFolders();
        if (cashServerFolders.Length == 0)
        {
            _logger.Warning("[IikoEnvironmentService] Директория CashServer не найдена ни у одного пользователя Windows");
            return null;
        }

        // When several profiles hold a CashServer folder, the first one in
        // Directory.GetDirectories order is used. That order is not guaranteed to be sorted, so
        // the choice can differ between machines.
        if (cashServerFolders.Length > 1)
        {
            _logger.Information(
                "[IikoEnvironmentService] Найдено несколько CashServer ({Count}); используется {Path}",
                cashServerFolders.Length,
                cashServerFolders[0]);
        }

        return cashServerFolders[0];
    }

    private static string[] SearchCashServerFolders()
    {
        // The Users folder is taken as a sibling of the Windows directory, so C:\Windows gives
        // C:\Users. Profiles stored anywhere else are not searched.
        var rootFolder = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.Windows)).FullName;
        var usersFolder = Path.Combine(rootFolder, UsersFolderName);
        if (!Directory.Exists(usersFolder))
        {
            return Array.Empty<string>();
        }

        // Each profile folder is joined with the relative CashServer path, so C:\Users\a gives
        // C:\Users\a\AppData\Roaming\iiko\CashServer. The result is kept only if it exists.
        return Directory.GetDirectories(usersFolder)
            .Select(item => Path.Combine(item, IikoCashServerRelativePath))
            .Where(Directory.Exists)
            .ToArray();
    }

    private static string[] GetComponentFolderPathList()
    {
        // Hard-coded C: and D: entries cover installs that the environment variables do not point
        // to. Duplicates of the variable-based entries do no harm, because only existence is
        // checked.
        return new[]
        {
            Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), SyrveFrontPath),
            Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), SyrveFrontPath),
            Path.Combine("C:\\Program Files", SyrveFrontPath),
            Path.Combine("C:\\Program Files (x86)", SyrveFrontPath),
            Path.Combine("D:\\Program Files", SyrveFrontPath),
            Path.Combine("D:\\Program Files (x86)", SyrveFrontPath),

            Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramW6432%"), IikoFrontPath),
            Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), IikoFrontPath),
            Path.Combine("C:\\Program Files", IikoFrontPath),
            Path.Combine("C:\\Program Files (x86)", IikoFrontPath),
            Path.Combine("D:\\Program Files", IikoFrontPath),
            Path.Combine("D:\\Program Files (x86)", IikoFrontPath)
        };
    }
}

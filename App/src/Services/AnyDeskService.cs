/*
 * Reads the machine-wide system config file under the common application data folder. It returns
 * the trimmed value of the first line that starts with the id key, or null when the file, the key
 * or the value is missing.
 */
namespace App.Services;

using System;
using System.IO;
using Interfaces;

public class AnyDeskService : IAnyDeskService
{
    private const string AnyDeskFolderName = "AnyDesk";
    private const string SystemConfigFileName = "system.conf";
    private const string AnyNetIdKey = "ad.anynet.id=";

    public string TryGetAnyDeskId()
    {
        try
        {
            var configPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                AnyDeskFolderName,
                SystemConfigFileName);

            if (!File.Exists(configPath))
            {
                return null;
            }

            foreach (var line in File.ReadAllLines(configPath))
            {
                // The match is ordinal and only at the start of the line, so keys that are
                // indented or cased differently are skipped.
                if (!line.StartsWith(AnyNetIdKey, StringComparison.Ordinal))
                {
                    continue;
                }

                var value = line.Substring(AnyNetIdKey.Length).Trim();
                return string.IsNullOrEmpty(value) ? null : value;
            }

            return null;
        }
        catch
        {
            // Any I/O or permission failure yields null, the same result as a missing file or key.
            return null;
        }
    }
}

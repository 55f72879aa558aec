/*
 * Turns user-supplied folder and log file names into checked names under a plugin config root.
 * GetConfigDirectoryNames reads the root's immediate subfolder names. ResolveConfigDirectoryNames
 * maps each requested name onto one of those folders in stages: an exact case-insensitive match,
 * then a match with one leading dot ignored, then a unique substring match. It throws
 * DirectoryNotFoundException, listing the available names, when no folder fits or several do.
 * NormalizeDirectoryNames and ValidateLogFileName trim input and pass it through ValidateFileName,
 * which rejects anything that could reach outside a single path segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Helpers
{
    internal static class IikoPathsHelper
    {
        /// <summary>
        /// Returns only the last path segment of each subfolder, sorted case-insensitively so lists
        /// and error messages come out in a stable order; a missing root throws rather than
        /// returning an empty list.
        /// </summary>
        public static IReadOnlyList<string> GetConfigDirectoryNames(string pluginsRootPath)
        {
            if (!Directory.Exists(pluginsRootPath))
            {
                throw new DirectoryNotFoundException("Директория конфигов не найдена: " + pluginsRootPath);
            }

            return Directory.EnumerateDirectories(pluginsRootPath)
                .Select(Path.GetFileName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A null sequence yields an empty list, but any blank entry throws for the whole call.
        /// Entries are trimmed, validated and de-duplicated case-insensitively, keeping the first
        /// spelling and the input order: [" A ", "a", "b"] gives ["A", "b"].
        /// </summary>
        public static IReadOnlyList<string> NormalizeDirectoryNames(IEnumerable<string> directories)
        {
            if (directories == null)
            {
                return Array.Empty<string>();
            }

            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in directories)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    throw new ArgumentException("Имя директории не может быть пустым.");
                }

                var normalized = raw.Trim();
                ValidateFileName(normalized);

                if (seen.Add(normalized))
                {
                    result.Add(normalized);
                }
            }

            return result;
        }

        public static IReadOnlyList<string> ResolveConfigDirectoryNames(string baseDirectoryPath,
            IReadOnlyList<string> requestedNames)
        {
            // Returning before GetConfigDirectoryNames means an empty request never touches the
            // disk, so it succeeds even when the base directory is missing.
            if (requestedNames == null || requestedNames.Count == 0)
            {
                return Array.Empty<string>();
            }

            var availableNames = GetConfigDirectoryNames(baseDirectoryPath);
            var resolved = new List<string>(requestedNames.Count);

            foreach (var requestedName in requestedNames)
            {
                var name = ResolveSingleConfigDirectoryName(requestedName, availableNames, baseDirectoryPath);
                // Two requests can resolve to the same folder, such as ".icloud-s" and "icloud-s",
                // so the output is de-duplicated case-insensitively while keeping the order of
                // first resolution.
                if (!resolved.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    resolved.Add(name);
                }
            }

            return resolved;
        }

        public static string ValidateLogFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("Имя файла лога не может быть пустым.");
            }

            var normalized = fileName.Trim();
            ValidateFileName(normalized);

            return normalized;
        }

        private static string ResolveSingleConfigDirectoryName(
            string requestedName,
            IReadOnlyList<string> availableNames,
            string baseDirectoryPath)
        {
            var exactFolderNameMatch = availableNames.FirstOrDefault(name =>
                string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase));

            if (exactFolderNameMatch != null)
            {
                return exactFolderNameMatch;
            }

            // Only one leading dot is ignored, on both sides, so ".icloud-s" matches the folder
            // "icloud-s" and the reverse.
            var normalizedRequested = NormalizeDirectoryKey(requestedName);
            var normalizedExactMatch = availableNames.FirstOrDefault(name =>
                string.Equals(NormalizeDirectoryKey(name), normalizedRequested, StringComparison.OrdinalIgnoreCase));

            if (normalizedExactMatch != null)
            {
                return normalizedExactMatch;
            }

            // Containment is checked both ways. With folders "icloud-s" and "icloud-s-test", the
            // request "icloud" is contained in both and is rejected as ambiguous, while "s-test"
            // is contained only in the second and resolves to it.
            var partialMatches = availableNames.Where(name =>
                IsPartialDirectoryMatch(requestedName, name)).ToList();

            if (partialMatches.Count == 1)
            {
                return partialMatches[0];
            }

            if (partialMatches.Count > 1)
            {
                var candidates = string.Join(", ", partialMatches);
                throw new DirectoryNotFoundException(
                    BuildDirectoryNotFoundMessage(
                        requestedName,
                        baseDirectoryPath,
                        availableNames,
                        "Неоднозначное имя. Кандидаты: " + candidates));
            }

            // No stage matched; the message lists every available name so the request can be
            // corrected.
            throw new DirectoryNotFoundException(
                BuildDirectoryNotFoundMessage(requestedName, baseDirectoryPath, availableNames));
        }

        private static bool IsPartialDirectoryMatch(string requestedName, string availableName)
        {
            var requestedKey = NormalizeDirectoryKey(requestedName);
            var availableKey = NormalizeDirectoryKey(availableName);

            return availableKey.IndexOf(requestedKey, StringComparison.OrdinalIgnoreCase) >= 0 ||
                   requestedKey.IndexOf(availableKey, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string NormalizeDirectoryKey(string directoryName)
        {
            var trimmed = directoryName.Trim();
            // Strips a single dot only: "..x" becomes ".x".
            if (trimmed.StartsWith(".", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(1);
            }

            return trimmed;
        }

        private static string BuildDirectoryNotFoundMessage(
            string requestedName,
            string baseDirectoryPath,
            IReadOnlyList<string> availableNames,
            string details = null)
        {
            // An empty folder list is stated explicitly instead of leaving the list blank.
            var available = availableNames.Count == 0
                ? "нет подкаталогов"
                : string.Join(", ", availableNames);

            if (string.IsNullOrEmpty(details))
            {
                return $"Подкаталог '{requestedName}' не найден в {baseDirectoryPath}. " +
                       $"Доступные: {available}. Проверьте имя через iiko_plugin_files_list_config_directories.";
            }

            return $"Подкаталог '{requestedName}' не найден в {baseDirectoryPath}. " +
                   $"{details}. Доступные: {available}. Проверьте имя через " +
                   "iiko_plugin_files_list_config_directories.";
        }

        private static void ValidateFileName(string name)
        {
            // Rejects any character the platform forbids in file names, any ".." sequence and both
            // separator characters, so a checked name can only denote one entry inside its parent
            // directory.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name.Contains("..") ||
                name.Contains(Path.DirectorySeparatorChar.ToString()) ||
                name.Contains(Path.AltDirectorySeparatorChar.ToString()))
            {
                throw new ArgumentException("Недопустимое имя: " + name);
            }
        }
    }
}

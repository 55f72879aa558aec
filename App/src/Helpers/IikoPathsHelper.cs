/*
 * Checks user-supplied directory and log file names, and maps requested config directory names
 * onto the real subdirectories of a base path. ResolveConfigDirectoryNames reads the subdirectory
 * list once through GetConfigDirectoryNames. It then matches each request in three stages: a
 * case-insensitive exact match, a match after dropping one leading dot, and finally a single
 * substring match in either direction. An ambiguous request, or one with no match, throws
 * DirectoryNotFoundException, and its message lists every available name. NormalizeDirectoryKey
 * and ValidateFileName are shared by several of these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Helpers
{
	internal static class IikoPathsHelper
	{
		public static IReadOnlyList<string> GetConfigDirectoryNames(string pluginsRootPath)
		{
			if (!Directory.Exists(pluginsRootPath))
			{
				throw new DirectoryNotFoundException($"Директория конфигов не найдена: {pluginsRootPath}");
			}

			// Only direct subdirectories are returned, as bare names without the path, sorted
			// case-insensitively so the order is stable.
			return Directory.EnumerateDirectories(pluginsRootPath)
				.Select(Path.GetFileName)
				.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// Trims each entry and rejects blank or path-like names. Case-insensitive duplicates are
		/// dropped, keeping the first spelling and order, so [" Logs", "logs", "Cfg"] gives
		/// ["Logs", "Cfg"]. A null sequence gives an empty list instead of throwing.
		/// </summary>
		public static IReadOnlyList<string> NormalizeDirectoryNames(IEnumerable<string> directories)
		{
			if (directories == null)
			{
				return Array.Empty<string>();
			}

			var result = new List<string>();
			var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var directory in directories)
			{
				if (string.IsNullOrWhiteSpace(directory))
				{
					throw new ArgumentException("Имя директории не может быть пустым.");
				}

				var name = directory.Trim();
				ValidateFileName(name);

				if (added.Add(name))
				{
					result.Add(name);
				}
			}

			return result;
		}

		public static IReadOnlyList<string> ResolveConfigDirectoryNames(
			string baseDirectoryPath,
			IReadOnlyList<string> requestedNames)
		{
			// This returns before touching the file system, so an empty request succeeds even when
			// the base directory does not exist.
			if (requestedNames == null || requestedNames.Count == 0)
			{
				return Array.Empty<string>();
			}

			// Throws DirectoryNotFoundException when the base path is missing.
			var availableNames = GetConfigDirectoryNames(baseDirectoryPath);
			var resolved = new List<string>(requestedNames.Count);

			foreach (var requestedName in requestedNames)
			{
				var matchedName = ResolveSingleConfigDirectoryName(requestedName, availableNames, baseDirectoryPath);
				// Different requests can resolve to the same directory, and it is kept only once.
				// For example, with ".Front" available, "Front" matches it in stage two and
				// ".front" matches it in stage one.
				if (!resolved.Contains(matchedName, StringComparer.OrdinalIgnoreCase))
				{
					resolved.Add(matchedName);
				}
			}

			return resolved;
		}

		/// <summary>
		/// Returns the trimmed name. Throws ArgumentException when the name is blank or contains
		/// invalid characters, "..", or a path separator.
		/// </summary>
		public static string ValidateLogFileName(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentException("Имя файла лога не может быть пустым.");
			}

			var normalizedFileName = fileName.Trim();
			ValidateFileName(normalizedFileName);

			return normalizedFileName;
		}

		private static string ResolveSingleConfigDirectoryName(
			string requestedName,
			IReadOnlyList<string> availableNames,
			string baseDirectoryPath)
		{
			// Stage one: a case-insensitive match on the full name, so ".config" finds ".Config".
			var exactMatch = availableNames.FirstOrDefault(name =>
				string.Equals(name, requestedName, StringComparison.OrdinalIgnoreCase));
			if (exactMatch != null)
			{
				return exactMatch;
			}

			// Stage two: one leading dot is removed from both sides, so "config" matches ".config"
			// and the reverse.
			var normalizedRequested = NormalizeDirectoryKey(requestedName);
			var normalizedMatch = availableNames.FirstOrDefault(name =>
				string.Equals(NormalizeDirectoryKey(name), normalizedRequested, StringComparison.OrdinalIgnoreCase));
			if (normalizedMatch != null)
			{
				return normalizedMatch;
			}

			// Stage three: dot-stripped containment in either direction. "Front" against
			// ["FrontPlugin", "Backoffice"] returns FrontPlugin, but against ["FrontA", "FrontB"]
			// it throws and names both candidates.
			var partialMatches = availableNames
				.Where(name => IsPartialDirectoryMatch(requestedName, name))
				.ToList();

			if (partialMatches.Count == 1)
			{
				return partialMatches[0];
			}

			if (partialMatches.Count > 1)
			{
				throw new DirectoryNotFoundException(
					BuildDirectoryNotFoundMessage(
						requestedName,
						baseDirectoryPath,
						availableNames,
						$"Неоднозначное имя. Кандидаты: {string.Join(", ", partialMatches)}"));
			}

			throw new DirectoryNotFoundException(
				BuildDirectoryNotFoundMessage(requestedName, baseDirectoryPath, availableNames));
		}

		private static bool IsPartialDirectoryMatch(string requestedName, string availableName)
		{
			var normalizedRequested = NormalizeDirectoryKey(requestedName);
			var normalizedAvailable = NormalizeDirectoryKey(availableName);

			// A key that is empty after stripping, such as ".", is found at index 0 of every name,
			// so it matches all available names.
			return normalizedAvailable.IndexOf(normalizedRequested, StringComparison.OrdinalIgnoreCase) >= 0
				|| normalizedRequested.IndexOf(normalizedAvailable, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		private static string NormalizeDirectoryKey(string directoryName)
		{
			var normalized = directoryName.Trim();
			// Trimming comes first, and only a single leading dot is removed, so "..x" becomes
			// ".x".
			if (normalized.StartsWith(".", StringComparison.Ordinal))
			{
				normalized = normalized.Substring(1);
			}

			return normalized;
		}

		private static string BuildDirectoryNotFoundMessage(
			string requestedName,
			string baseDirectoryPath,
			IReadOnlyList<string> availableNames,
			string details = null)
		{
			// An empty base directory shows a placeholder text in the message instead of a blank
			// list.
			var availableText = availableNames.Count == 0
				? "нет подкаталогов"
				: string.Join(", ", availableNames);

			if (string.IsNullOrEmpty(details))
			{
				return $"Подкаталог '{requestedName}' не найден в {baseDirectoryPath}. " +
					$"Доступные: {availableText}. Проверьте имя через iiko_plugin_files_list_config_directories.";
			}

			return $"Подкаталог '{requestedName}' не найден в {baseDirectoryPath}. " +
				$"{details}. Доступные: {availableText}. Проверьте имя через iiko_plugin_files_list_config_directories.";
		}

		private static void ValidateFileName(string name)
		{
			// Rejects characters the OS forbids in file names, any "..", and both separator
			// characters, so the name is always a single path segment.
			if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
				name.Contains("..") ||
				name.Contains(Path.DirectorySeparatorChar.ToString()) ||
				name.Contains(Path.AltDirectorySeparatorChar.ToString()))
			{
				throw new ArgumentException($"Недопустимое имя: {name}");
			}
		}
	}
}

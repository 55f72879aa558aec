using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Serilog;

namespace App.Helpers
{
    /// <summary>
    /// Вспомогательные методы для работы с диркеториями
    /// </summary>
    public static class DirectoryHelper
    {
        /// <summary>
        /// Убирает атрибут только для чтения для всех файлов и каталогов в указанном каталоге
        /// </summary>
        /// <param name="parentDirectory"> Каталог в котором будут убираться атрибут только для чтения</param>
        public static void ClearReadOnlyDeep(DirectoryInfo parentDirectory)
        {
            // Goes down every level: the directory itself, its files, and each subdirectory in
            // turn.
            ClearReadOnly(parentDirectory);
            var directoryInfos = parentDirectory.GetDirectories().ToList();
            directoryInfos.ForEach(i => { ClearReadOnlyDeep(i); });
        }

        /// <summary>
        /// Убирает атрибут только для чтения для всех файлов и каталогов в указанном каталоге
        /// </summary>
        /// <param name="parentDirectory"> Каталог в котором будут убираться атрибут только для чтения</param>
        private static void ClearReadOnly(DirectoryInfo parentDirectory)
        {
            // Assigning Normal replaces all attributes, not only ReadOnly, so Hidden and System
            // are cleared too.
            parentDirectory.Attributes = FileAttributes.Normal;
            var directories = parentDirectory.GetFiles().ToList();
            directories.ForEach(i => { i.Attributes = FileAttributes.Normal; });
        }

        /// <summary>
        /// Создает директорию со всеми промежуточнеми директориями, если они не существуют.
        /// </summary>
        /// <param name="path">Путь к директории, которую необходимо создать.</param>
        /// <exception cref="ArgumentException"></exception>
        public static void CreateDirectoryRecursively(string path)
        {
            // The check is needed because the recursion stops when GetDirectoryName returns null
            // or empty at a root.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));
            }

            if (Directory.Exists(path))
            {
                return;
            }

            var parentDirectoryPath = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(parentDirectoryPath))
            {
                // Parents are created first, from the root down.
                CreateDirectoryRecursively(parentDirectoryPath);
            }

            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Пытается создать каталог с полным доступом рекурсивно
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="logger"></param>
        public static void TryCreateDirectoryWithFullAccess(string directoryPath, ILogger logger)
        {
            // Best effort: any failure, including ACL errors from a non-administrative account, is
            // logged and swallowed, so callers cannot tell whether it worked.
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                SetFullAccessRights(directoryPath);
                RemoveReadOnlyAttribute(directoryPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private static void SetFullAccessRights(string directoryPath)
        {
            var directoryInfo = Directory.GetAccessControl(directoryPath);
            var rules = directoryInfo.GetAccessRules(true, true, typeof(SecurityIdentifier));
            var currentUser = WindowsIdentity.GetCurrent().User;

            // Проверяем, есть ли правило с полными правами для учетной записи, под которой работает агент
            bool hasFullAccess = false;
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.AccessControlType == AccessControlType.Allow &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.FullControl) &&
                    rule.IdentityReference == currentUser)
                {
                    hasFullAccess = true;
                    break;
                }
            }

            // Если нет правила с полным доступом для этой учетной записи, добавляем его
            if (!hasFullAccess)
            {
                // Grants FullControl to the agent's own account, not to every local account,
                // inherited by subfolders and files.
                var fileSystemAccessRule = new FileSystemAccessRule(
                    currentUser, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                                                             InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow);
                directoryInfo.AddAccessRule(fileSystemAccessRule);
                Directory.SetAccessControl(directoryPath, directoryInfo);
            }
        }

        private static void RemoveReadOnlyAttribute(string directoryPath)
        {
            DirectoryInfo info = new DirectoryInfo(directoryPath);

            // Сбрасываем атрибут для каталога
            RemoveAttribute(info);

            // Сбрасываем атрибут для всех файлов
            foreach (FileInfo file in info.GetFiles("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(file);
            }

            // Сбрасываем атрибут для всех подкаталогов
            foreach (DirectoryInfo subDir in info.GetDirectories("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(subDir);
            }
        }

        /// <summary>
        /// Clears only ReadOnly and leaves other attributes as they are, unlike ClearReadOnly
        /// above.
        /// </summary>
        private static void RemoveAttribute(FileSystemInfo fileSystemInfo)
        {
            if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
    }
}

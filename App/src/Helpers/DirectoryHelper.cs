/*
 * Prepares folders on disk: it creates a path along with any missing parents, clears read-only
 * state from a directory tree, and grants the current Windows account full control of a folder.
 * TryCreateDirectoryWithFullAccess runs creation, the access-rule check and the attribute reset
 * inside one try block, so a failure at any step skips the rest and is only logged. The two
 * attribute resets differ: ClearReadOnlyDeep overwrites every attribute with Normal, while
 * RemoveReadOnlyAttribute clears only the ReadOnly bit.
 */
using System;
using System.IO;
using Serilog;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;

namespace App.Helpers
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Works depth-first: a directory and its own files are reset before any subfolder is
        /// visited, and each subfolder repeats the same step.
        /// </summary>
        public static void ClearReadOnlyDeep(DirectoryInfo parentDirectory)
        {
            ClearReadOnly(parentDirectory);

            var subfolders = parentDirectory.GetDirectories().ToList();

            subfolders.ForEach(i =>
            {
                ClearReadOnlyDeep(i);
            });
        }
        private static void ClearReadOnly(DirectoryInfo parentDirectory)
        {
            // Assigning Normal overwrites the whole attribute set, so Hidden, System and Archive
            // are dropped along with ReadOnly.
            parentDirectory.Attributes = FileAttributes.Normal;

            var fileList = parentDirectory.GetFiles().ToList();

            fileList.ForEach(i =>
            {
                i.Attributes = FileAttributes.Normal;
            });
        }

        public static void CreateDirectoryRecursively(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));

            if (Directory.Exists(path))
                return;

            // Parents are handled before the path itself: for C:\a\b where only C:\ exists, the
            // call for C:\ returns early, then C:\a and C:\a\b are created in that order. A null
            // parent at a root also stops the walk.
            string parent = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(parent))
                CreateDirectoryRecursively(parent);

            // Directory.CreateDirectory корректно обработает существующие промежуточные папки,
            // но мы всё равно рекурсивно создадим при необходимости.
            Directory.CreateDirectory(path);
        }

        public static void TryCreateDirectoryWithFullAccess(string directoryPath, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The access rule is applied before the attribute reset, and if it throws, the
                // catch skips the reset.
                SetFullAccessRights(directoryPath);
                RemoveReadOnlyAttribute(directoryPath);
            }
            catch (Exception exception)
            {
                logger.Error(exception, exception.Message);
            }
        }

        private static void SetFullAccessRights(string directoryPath)
        {
            DirectorySecurity directorySecurity = new DirectoryInfo(directoryPath).GetAccessControl();
            // Full access goes to the account the agent runs under, not to every local account.
            SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
            bool isUserAccessSet = false;

            // Explicit and inherited rules are both read, with identities as SIDs so they compare
            // directly with the current user's SID. HasFlag passes only when every FullControl bit
            // is granted.
            foreach (FileSystemAccessRule rule in directorySecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow
                    && rule.FileSystemRights.HasFlag(FileSystemRights.FullControl)
                    && rule.IdentityReference == currentUser)
                {
                    isUserAccessSet = true;
                    break;
                }
            }

            // The rule is added only when it is missing, so repeated calls add no duplicate
            // entries. The inheritance flags carry it down to subfolders and files.
            if (!isUserAccessSet)
            {
                directorySecurity.AddAccessRule(
                    new FileSystemAccessRule(
                        currentUser,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow
                    )
                );

                new DirectoryInfo(directoryPath).SetAccessControl(directorySecurity);
            }
        }

        private static void RemoveReadOnlyAttribute(string directoryPath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

            RemoveAttribute(directoryInfo);

            foreach (FileInfo fileInfo in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(fileInfo);
            }

            foreach (DirectoryInfo subDirInfo in directoryInfo.GetDirectories("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(subDirInfo);
            }
        }

        private static void RemoveAttribute(FileSystemInfo fileSystemInfo)
        {
            if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                // Only the ReadOnly bit is cleared, so ReadOnly | Hidden becomes Hidden.
                fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
    }
}

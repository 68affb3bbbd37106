/*
 * Deletes what one ClickOnce install described by a ClickOnceAppInfo left behind, and each kind of
 * leftover has its own flag on Uninstall. Folders under LocalApplicationData\Apps\2.0 and keys
 * under the per-user SideBySide 2.0 key are found by walking down the tree. Any folder or key
 * whose name IsAppPart accepts is deleted whole, and the walk does not descend into it. Shortcut
 * paths are rebuilt from the names stored in the uninstall entry. Each deletion is logged just
 * before it is made.
 */
using Logs;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace ClickOnceToSquirrel
{
    /// <summary>
    /// Removes what a per-user ClickOnce install left: its shortcuts, its files below
    /// LocalApplicationData\Apps\2.0, its SideBySide registry keys and its uninstall entry.
    /// </summary>
    class Uninstaller
    {
        /// <summary>
        /// Lives under HKCU\Software\Classes, so only the current user's deployment store is
        /// walked.
        /// </summary>
        const string SideBySideKeyPath = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";

        readonly ILogger log;

        public Uninstaller(ILogger logger)
        {
            log = logger;
        }

        /// <summary>
        /// Each flag removes its part; what is already gone is skipped. The uninstall entry goes
        /// last, so the app can still be found if an earlier part fails.
        /// </summary>
        public void Uninstall(ClickOnceAppInfo appInfo, bool removeFiles, bool removeRegistryKeys, bool removeUninstallEntry, bool removeShortcuts)
        {
            if (removeShortcuts)
            {
                RemoveShortcuts(appInfo);
            }

            if (removeFiles)
            {
                // For example C:\Users\<user>\AppData\Local\Apps\2.0. The whole tree below it is
                // searched, whatever its depth.
                var apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0");
                if (Directory.Exists(apps))
                {
                    RemoveFolders(apps, appInfo);
                }
            }

            if (removeRegistryKeys)
            {
                // Opened writable because RemoveKeys deletes subkeys of it. It is null when the
                // user has no SideBySide store.
                using (var sideBySide = Registry.CurrentUser.OpenSubKey(SideBySideKeyPath, true))
                {
                    if (sideBySide != null)
                    {
                        RemoveKeys(sideBySide, appInfo);
                    }
                }
            }

            if (removeUninstallEntry)
            {
                using (var uninstall = Registry.CurrentUser.OpenSubKey(ClickOnceAppInfo.UninstallKeyPath, true))
                {
                    // DeleteSubKeyTree with one argument throws on a missing subkey, so the entry
                    // is looked up first. A second run then does nothing here.
                    if (uninstall != null && uninstall.GetSubKeyNames().Contains(appInfo.Key))
                    {
                        log.Info("Suppression de l'entrée de désinstallation " + appInfo.Key);
                        uninstall.DeleteSubKeyTree(appInfo.Key);
                    }
                }
            }
        }

        // Dossiers et clés de l'app nommés comme "lanr..tion_<jeton>_0001.0000_<hash>"
        static bool IsAppPart(ClickOnceAppInfo appInfo, string name)
        {
            // With DeploymentName "lanrobex.application" the prefix is "lanr", so
            // "lanr..tion_<token>_0001.0000_<hash>" matches, while the same prefix with another
            // token does not. This needs a DeploymentName of at least four characters and a
            // non-null PublicKeyToken, or Substring or IndexOf throws.
            return name.StartsWith(appInfo.DeploymentName.Substring(0, 4), StringComparison.OrdinalIgnoreCase)
                && name.IndexOf(appInfo.PublicKeyToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Depth-first: a matching folder is deleted with all it holds, and any other folder is
        /// searched further down.
        /// </summary>
        void RemoveFolders(string folder, ClickOnceAppInfo appInfo)
        {
            foreach (var dir in Directory.GetDirectories(folder))
            {
                if (IsAppPart(appInfo, Path.GetFileName(dir)))
                {
                    log.Info("Suppression du dossier " + dir);
                    Directory.Delete(dir, true);
                }
                else
                {
                    RemoveFolders(dir, appInfo);
                }
            }
        }

        /// <summary>
        /// Same walk as RemoveFolders over registry keys. Each subkey is opened writable so that
        /// its own matching children can be deleted.
        /// </summary>
        void RemoveKeys(RegistryKey key, ClickOnceAppInfo appInfo)
        {
            foreach (var name in key.GetSubKeyNames())
            {
                if (IsAppPart(appInfo, name))
                {
                    log.Info("Suppression de la clé " + key.Name + "\\" + name);
                    key.DeleteSubKeyTree(name);
                }
                else
                {
                    using (var subKey = key.OpenSubKey(name, true))
                    {
                        RemoveKeys(subKey, appInfo);
                    }
                }
            }
        }

        void RemoveShortcuts(ClickOnceAppInfo appInfo)
        {
            // The desktop shortcut is named after ShortcutFileName with the .appref-ms extension.
            RemoveFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), appInfo.ShortcutFileName + ".appref-ms"));

            // Pas de menu démarrer sur certains systèmes
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            // GetFolderPath gives an empty string when the folder does not exist, and then every
            // Start menu step is skipped.
            if (programs.Length == 0)
            {
                return;
            }

            var folder = Path.Combine(programs, appInfo.ShortcutFolderName);
            // With a suite name, the shortcuts sit in Programs\<folder>\<suite>, otherwise
            // directly in Programs\<folder>.
            var shortcutFolder = String.IsNullOrEmpty(appInfo.ShortcutSuiteName) ? folder : Path.Combine(folder, appInfo.ShortcutSuiteName);
            RemoveFile(Path.Combine(shortcutFolder, appInfo.ShortcutFileName + ".appref-ms"));
            RemoveFile(Path.Combine(shortcutFolder, appInfo.SupportShortcutFileName + ".url"));

            // Les dossiers du menu démarrer laissés vides sont supprimés
            foreach (var dir in new[] { shortcutFolder, folder })
            {
                // The suite folder is tried before its parent so that emptying it can leave the
                // parent empty too. When there is no suite, both entries are the same path, and
                // the second is skipped because Exists is then false.
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    log.Info("Suppression du dossier " + dir);
                    Directory.Delete(dir);
                }
            }
        }

        /// <summary>
        /// A missing file is skipped without an error, so shortcuts the user already deleted do not
        /// stop the uninstall.
        /// </summary>
        void RemoveFile(string path)
        {
            if (File.Exists(path))
            {
                log.Info("Suppression du raccourci " + path);
                File.Delete(path);
            }
        }
    }
}

/*
 * Finds the per-user uninstall entry of a ClickOnce app by its display name and gathers what
 * Uninstaller needs from it: the entry's subkey name, the shortcut names, and the deployment name
 * and public key token parsed out of the dfshim uninstall command. Only Find builds the object,
 * and the setters are private, so callers get it read-only.
 */
using Microsoft.Win32;
using System;

namespace ClickOnceToSquirrel
{
    /// <summary>
    /// The uninstall entry that a per-user ClickOnce install leaves under
    /// HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall.
    /// </summary>
    class ClickOnceAppInfo
    {
        public const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        // Nom de la sous-clé de l'entrée de désinstallation
        public string Key { get; private set; }
        public string ShortcutFolderName { get; private set; }
        public string ShortcutSuiteName { get; private set; }
        public string ShortcutFileName { get; private set; }
        public string SupportShortcutFileName { get; private set; }

        // Nom du déploiement (ex: lanrobex.application) et jeton de sa clé publique, lus dans l'UninstallString
        public string DeploymentName { get; private set; }
        public string PublicKeyToken { get; private set; }

        /// <summary>
        /// The entry whose DisplayName is appName and whose UninstallString runs dfshim, or null.
        /// </summary>
        public static ClickOnceAppInfo Find(string appName)
        {
            // Opened read-only. The result is null when the Uninstall key itself is missing, which
            // the next check turns into "not found".
            using (var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
            {
                if (uninstall == null)
                {
                    return null;
                }

                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using (var key = uninstall.OpenSubKey(name))
                    {
                        var uninstallString = key.GetValue("UninstallString") as string;
                        // The DisplayName must equal appName exactly (ordinal, case-sensitive).
                        // The uninstall string must contain "dfshim" in any case, so a Squirrel
                        // entry with the same display name is passed over. The first match in
                        // subkey order wins.
                        if (key.GetValue("DisplayName") as string != appName || uninstallString == null || uninstallString.IndexOf("dfshim", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }

                        // "rundll32.exe dfshim.dll,ShArpMaintain lanrobex.application, Culture=neutral, PublicKeyToken=..., processorArchitecture=msil"
                        var info = new ClickOnceAppInfo
                        {
                            Key = name,
                            ShortcutFolderName = key.GetValue("ShortcutFolderName") as string,
                            ShortcutSuiteName = key.GetValue("ShortcutSuiteName") as string,
                            ShortcutFileName = key.GetValue("ShortcutFileName") as string,
                            SupportShortcutFileName = key.GetValue("SupportShortcutFileName") as string
                        };
                        // Takes the text after the first space that follows "dfshim". For
                        // "rundll32.exe dfshim.dll,ShArpMaintain x.application, Culture=neutral,
                        // PublicKeyToken=ab12" this gives "x.application, Culture=neutral,
                        // PublicKeyToken=ab12". The split then gives "x.application", "
                        // Culture=neutral" and " PublicKeyToken=ab12". With no such space, IndexOf
                        // gives -1, and the whole string is used.
                        var identity = uninstallString.Substring(uninstallString.IndexOf(' ', uninstallString.IndexOf("dfshim", StringComparison.OrdinalIgnoreCase)) + 1).Split(',');
                        info.DeploymentName = identity[0].Trim();
                        foreach (var part in identity)
                        {
                            // Parts are trimmed before matching. If no part carries the prefix,
                            // PublicKeyToken stays null.
                            if (part.Trim().StartsWith("PublicKeyToken="))
                            {
                                info.PublicKeyToken = part.Trim().Substring("PublicKeyToken=".Length);
                            }
                        }
                        return info;
                    }
                }
            }
            return null;
        }
    }
}

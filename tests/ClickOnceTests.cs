/*
 * Tests ClickOnceAppInfo.Find, Uninstaller and Updater.RemoveClickOnce against the real
 * current-user registry and folders. Each test instance builds its own fixture, named by a random
 * id, that looks like a ClickOnce install. Beside each app folder and SideBySide key it places a
 * twin that differs only in its token, and the tests check that the twin survives. A second
 * uninstall entry without dfshim checks that Find rejects non-ClickOnce entries. Dispose removes
 * every piece again, whether or not the test already deleted it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ClickOnceToSquirrel;
using Logs;
using Microsoft.Win32;
using Xunit;

namespace SquirrelDownloadInstaller.Tests
{
    /// <summary>
    /// A per-user ClickOnce install of an app of the test's own, as Windows leaves it: uninstall entry,
    /// desktop shortcut, files below Apps\2.0 and SideBySide keys, each beside a part of another
    /// deployment token that must stay.
    /// </summary>
    public class ClickOnceTests : IDisposable
    {
        const string SideBySide = @"Software\Classes\Software\Microsoft\Windows\CurrentVersion\Deployment\SideBySide\2.0";
        /// <summary>
        /// Token of a second deployment with the same name prefix. Parts carrying it must survive
        /// the uninstall.
        /// </summary>
        const string OtherToken = "0123456789abcdef";

        /// <summary>
        /// Eight hex characters of a new GUID, so test instances and leftovers of earlier runs do
        /// not share registry keys or folders.
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string appName;
        readonly string partName;
        /// <summary>
        /// Sixteen hex characters, the length of a real public key token.
        /// </summary>
        readonly string token = Guid.NewGuid().ToString("N").Substring(0, 16);
        readonly string desktopShortcut;
        readonly string appsFolder;
        readonly string appFolder;
        readonly string otherFolder;
        readonly string logPath = Path.Combine(Path.GetTempPath(), "clickonce-test-" + Guid.NewGuid() + ".txt");

        public ClickOnceTests()
        {
            appName = "test clickonce " + id;
            // The deployment, "q<id>.application", names its parts "q<id>..tion_<token>_...".
            partName = "q" + id.Substring(0, 3) + "..tion_{0}_0001.0000_" + id;

            using (var entry = Registry.CurrentUser.CreateSubKey(ClickOnceAppInfo.UninstallKeyPath + @"\" + id))
            {
                entry.SetValue("DisplayName", appName);
                // Written in the dfshim form that Find parses, so DeploymentName comes out as
                // "q<id>.application" and PublicKeyToken as token.
                entry.SetValue("UninstallString", "rundll32.exe dfshim.dll,ShArpMaintain q" + id + ".application, Culture=neutral, PublicKeyToken=" + token + ", processorArchitecture=msil");
                entry.SetValue("ShortcutFolderName", "test " + id);
                // An empty suite name makes RemoveShortcuts look directly in the shortcut folder.
                entry.SetValue("ShortcutSuiteName", "");
                entry.SetValue("ShortcutFileName", appName);
                entry.SetValue("SupportShortcutFileName", appName + " support");
            }
            // Another app's entry under a name of its own: not a ClickOnce one.
            using (var other = Registry.CurrentUser.CreateSubKey(ClickOnceAppInfo.UninstallKeyPath + @"\" + id + "-squirrel"))
            {
                // Its uninstall string has no "dfshim", so Find must return null for its display
                // name.
                other.SetValue("DisplayName", appName + " squirrel");
                other.SetValue("UninstallString", "Update.exe --uninstall");
            }

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The desktop folder may be absent on a build machine. CreateDirectory does nothing
            // when it already exists.
            Directory.CreateDirectory(desktop);
            desktopShortcut = Path.Combine(desktop, appName + ".appref-ms");
            // An empty file is enough, since RemoveFile only checks that the path exists.
            File.WriteAllText(desktopShortcut, "");

            // Kept under its own id folder, which IsAppPart does not match, so the uninstall walk
            // descends into it and Dispose can delete it afterwards.
            appsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Apps", "2.0", id);
            // With id "1a2b3c4d" the name becomes "q1a2..tion_<token>_0001.0000_1a2b3c4d". Its
            // first four characters equal those of "q1a2b3c4d.application", which is what
            // IsAppPart compares.
            appFolder = Path.Combine(appsFolder, "data", string.Format(partName, token));
            otherFolder = Path.Combine(appsFolder, "data", string.Format(partName, OtherToken));
            Directory.CreateDirectory(appFolder);
            Directory.CreateDirectory(otherFolder);
            File.WriteAllText(Path.Combine(appFolder, "lanrobex.exe"), "");

            // CreateSubKey also creates the missing parent keys. The handle is closed at once
            // because only the key's existence is tested.
            Registry.CurrentUser.CreateSubKey(SideBySide + @"\" + id + @"\" + string.Format(partName, token)).Close();
            Registry.CurrentUser.CreateSubKey(SideBySide + @"\" + id + @"\" + string.Format(partName, OtherToken)).Close();
        }

        public void Dispose()
        {
            // With false, a key the test already removed raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(ClickOnceAppInfo.UninstallKeyPath + @"\" + id, false);
            Registry.CurrentUser.DeleteSubKeyTree(ClickOnceAppInfo.UninstallKeyPath + @"\" + id + "-squirrel", false);
            Registry.CurrentUser.DeleteSubKeyTree(SideBySide + @"\" + id, false);
            File.Delete(desktopShortcut);
            Directory.Delete(appsFolder, true);
            File.Delete(logPath);
        }

        bool EntryExists()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ClickOnceAppInfo.UninstallKeyPath + @"\" + id))
            {
                return key != null;
            }
        }

        bool KeyExists(string forToken)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SideBySide + @"\" + id + @"\" + string.Format(partName, forToken)))
            {
                return key != null;
            }
        }

        [Fact]
        public void FindTakesOnlyTheClickOnceEntryOfThatName()
        {
            var appInfo = ClickOnceAppInfo.Find(appName);

            Assert.Equal(id, appInfo.Key);
            Assert.Equal("q" + id + ".application", appInfo.DeploymentName);
            Assert.Equal(token, appInfo.PublicKeyToken);
            Assert.Equal(appName, appInfo.ShortcutFileName);
            // The first name belongs to the non-dfshim entry, and the second belongs to no entry
            // at all.
            Assert.Null(ClickOnceAppInfo.Find(appName + " squirrel"));
            Assert.Null(ClickOnceAppInfo.Find(appName + " absente"));
        }

        [Fact]
        public void ShortcutOnlyUninstallLeavesTheAppInPlace()
        {
            // The call that InstallSquirrel makes once the Squirrel app is installed.
            new Uninstaller(new Logger(logPath)).Uninstall(ClickOnceAppInfo.Find(appName), false, false, false, true);

            Assert.False(File.Exists(desktopShortcut));
            // Only the shortcut flag was set, so the entry, the files and the SideBySide key must
            // remain.
            Assert.True(EntryExists());
            Assert.True(Directory.Exists(appFolder));
            Assert.True(KeyExists(token));
        }

        [Fact]
        public async Task RemoveClickOnceRemovesAllOfTheAppAndNothingElse()
        {
            // Settings is static, and RemoveClickOnce reads the app name from it, so it is set
            // just before the call.
            Settings.ClickonceAppName = appName;
            // The progress callback just returns the step it receives.
            await new Updater(new Logger(logPath), (message, step, start, end) => step).RemoveClickOnce();

            Assert.False(File.Exists(desktopShortcut));
            Assert.False(EntryExists());
            Assert.False(Directory.Exists(appFolder));
            Assert.False(KeyExists(token));
            // The twin parts with OtherToken share the name prefix but not the token, so they must
            // be left in place.
            Assert.True(Directory.Exists(otherFolder));
            Assert.True(KeyExists(OtherToken));
            Assert.Contains("Désinstallation du clickonce terminée", File.ReadAllText(logPath));
        }

        [Fact]
        public async Task RemoveClickOnceLogsWhenNoAppHasTheName()
        {
            Settings.ClickonceAppName = appName + " absente";
            await new Updater(new Logger(logPath), (message, step, start, end) => step).RemoveClickOnce();

            Assert.Contains("[INFO] Aucune application ClickOnce trouvée", File.ReadAllText(logPath));
            // Nothing matched, so the uninstall entry built by the constructor is untouched.
            Assert.True(EntryExists());
        }
    }
}

// Stands in for the Squirrel.Windows package, which is not served here: installs the releases
// listed in a RELEASES file, from an http(s) URL or a local folder, with only the members that the
// installer calls.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        readonly Uri source;
        readonly string applicationName;
        readonly WebClient client;
        string appliedVersion = "";

        public string RootAppDirectory { get; }

        public UpdateManager(string urlOrPath, string applicationName, string rootDirectory, FileDownloader urlDownloader)
        {
            // A local folder becomes a file URI, so the one client reads both.
            source = urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(urlOrPath.TrimEnd('/') + "/")
                : new Uri(Path.GetFullPath(urlOrPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            this.applicationName = applicationName;
            client = urlDownloader?.Client ?? new WebClient();
            RootAppDirectory = Path.Combine(rootDirectory, applicationName);
        }

        /// <summary>
        /// Reads RELEASES; the newest full release is the one to install.
        /// </summary>
        public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates, Action<int> progress, UpdaterIntention intention)
        {
            // This stub ignores ignoreDeltaUpdates and intention and compares nothing with an
            // installed version; it always plans the newest full release. Squirrel instead checks
            // the release already installed locally and can plan delta packages.
            return Task.Run(() =>
            {
                progress?.Invoke(0);
                var releases = client.DownloadString(new Uri(source, "RELEASES"))
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => new ReleaseEntry(line));
                var info = new UpdateInfo
                {
                    FutureReleaseEntry = releases.Where(r => !r.IsDelta).OrderBy(r => r.Version.Version).LastOrDefault()
                        ?? throw new InvalidDataException("RELEASES ne contient aucune version complète")
                };
                info.ReleasesToApply.Add(info.FutureReleaseEntry);
                progress?.Invoke(100);
                return info;
            });
        }

        /// <summary>
        /// Fetches each package into RootAppDirectory\packages and checks its size and SHA1.
        /// </summary>
        public Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress)
        {
            return Task.Run(() =>
            {
                var packages = Directory.CreateDirectory(Path.Combine(RootAppDirectory, "packages")).FullName;
                var list = releasesToDownload.ToList();
                progress?.Invoke(0);
                for (int i = 0; i < list.Count; i++)
                {
                    var path = Path.Combine(packages, list[i].Filename);
                    client.DownloadFile(new Uri(source, list[i].Filename), path);
                    using (var sha1 = System.Security.Cryptography.SHA1.Create())
                    using (var stream = File.OpenRead(path))
                    {
                        var hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                        if (stream.Length != list[i].Filesize || !hash.Equals(list[i].SHA1, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Paquet corrompu: " + list[i].Filename);
                        }
                    }
                    progress?.Invoke((i + 1) * 100 / list.Count);
                }
            });
        }

        /// <summary>
        /// Unpacks the files under lib/&lt;framework&gt;/ of the future release's package into
        /// RootAppDirectory\app-&lt;version&gt;.
        /// </summary>
        public Task ApplyReleases(UpdateInfo updateInfo, Action<int> progress)
        {
            return Task.Run(() =>
            {
                progress?.Invoke(0);
                var release = updateInfo.FutureReleaseEntry;
                var target = Path.Combine(RootAppDirectory, "app-" + release.Version);
                using (var zip = ZipFile.OpenRead(Path.Combine(RootAppDirectory, "packages", release.Filename)))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var parts = entry.FullName.Split('/');
                        // Folders have an empty name.
                        if (parts.Length < 3 || parts[0] != "lib" || entry.Name.Length == 0)
                        {
                            continue;
                        }
                        var path = Path.Combine(target, Path.Combine(parts.Skip(2).ToArray()));
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        entry.ExtractToFile(path, true);
                    }
                }
                appliedVersion = release.Version.ToString();
                progress?.Invoke(100);
            });
        }

        /// <summary>
        /// This stub writes only DisplayName, DisplayVersion and InstallLocation. Squirrel's entry
        /// also sets an UninstallString that runs Update.exe with --uninstall, which this one
        /// lacks. DisplayVersion is empty unless ApplyReleases ran first on this instance.
        /// </summary>
        public Task CreateUninstallerRegistryEntry()
        {
            return Task.Run(() =>
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + applicationName))
                {
                    key.SetValue("DisplayName", applicationName);
                    key.SetValue("DisplayVersion", appliedVersion);
                    key.SetValue("InstallLocation", RootAppDirectory);
                }
            });
        }

        /// <summary>
        /// Writes "&lt;exe name&gt;.url" in each location's folder; a location the system has no
        /// folder for is skipped. An internet shortcut holds no arguments, and no icon is given here.
        /// </summary>
        public void CreateShortcutsForExecutable(string exePath, ShortcutLocation locations, bool updateOnly, string programArguments, string icon)
        {
            foreach (var location in new[] { ShortcutLocation.Desktop, ShortcutLocation.StartMenu })
            {
                var folder = Environment.GetFolderPath(location == ShortcutLocation.Desktop ? Environment.SpecialFolder.DesktopDirectory : Environment.SpecialFolder.Programs);
                var path = Path.Combine(folder, Path.GetFileNameWithoutExtension(exePath) + ".url");
                if (!locations.HasFlag(location) || folder.Length == 0 || (updateOnly && !File.Exists(path)))
                {
                    continue;
                }
                Directory.CreateDirectory(folder);
                File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(exePath).AbsoluteUri + "\r\n");
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}

// Stands in for the Squirrel.Windows package, which is not served here: the release types that
// the installer reads, with only the members it calls.
using System;
using System.Collections.Generic;
using System.Net;

namespace Squirrel
{
    public enum UpdaterIntention { Install }

    [Flags]
    public enum ShortcutLocation { Desktop = 1, StartMenu = 2 }

    /// <summary>
    /// Every download of an UpdateManager goes through this client, with its proxy and credentials.
    /// </summary>
    public class FileDownloader
    {
        internal readonly WebClient Client;

        public FileDownloader(WebClient client)
        {
            Client = client;
        }
    }

    /// <summary>
    /// A release's version: its text as written in the package name, e.g. "1.0.0".
    /// </summary>
    public class SemanticVersion
    {
        readonly string text;

        public SemanticVersion(string text)
        {
            this.text = text;
            Version = System.Version.Parse(text.Split('-')[0]);
        }

        public Version Version { get; }

        public override string ToString() => text;
    }

    /// <summary>
    /// One line of the RELEASES file: "&lt;SHA1&gt; &lt;file name&gt; &lt;size&gt;".
    /// </summary>
    public class ReleaseEntry
    {
        public string SHA1 { get; }
        public string Filename { get; }
        public long Filesize { get; }
        public bool IsDelta { get; }
        public SemanticVersion Version { get; }

        public ReleaseEntry(string line)
        {
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            SHA1 = parts[0];
            Filename = parts[1];
            Filesize = long.Parse(parts[2]);
            // <app>-<version>-full.nupkg or <app>-<version>-delta.nupkg; the app name may hold '-'.
            IsDelta = Filename.EndsWith("-delta.nupkg", StringComparison.OrdinalIgnoreCase);
            var name = Filename.Substring(0, Filename.Length - (IsDelta ? "-delta.nupkg" : "-full.nupkg").Length);
            Version = new SemanticVersion(name.Substring(name.LastIndexOf('-') + 1));
        }
    }

    public class UpdateInfo
    {
        public ReleaseEntry FutureReleaseEntry { get; internal set; }
        public List<ReleaseEntry> ReleasesToApply { get; } = new List<ReleaseEntry>();
    }
}

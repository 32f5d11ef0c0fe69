/*
 * Raises Changed whenever one file path may have new content: when the file is created, changed,
 * deleted or renamed, or when its containing folder is renamed to or from its expected location
 * while holding the file. Two FileSystemWatchers sit on the folder above the file's folder: one
 * filtered to the file name for content events, one unfiltered that only reports renames. Start
 * rebuilds both under syncRoot by stopping first, and Stop detaches handlers and disposes them;
 * the content handler also takes syncRoot and ignores events once the watchers are gone.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object syncRoot = new object();

        /// <summary>
        /// Starting with an empty handler lets Execute invoke Changed without a null check when
        /// nobody has subscribed.
        /// </summary>
        public event EventHandler Changed = (s, e) => { };

        private FileSystemWatcher? fileWatcher;

        private FileSystemWatcher? directoryWatcher;

        private readonly string path;

        private readonly string fileName;

        private readonly string pathDir;

        private readonly string directory;

        public CustomTitleFileWatcher(string path)
        {
            this.path = path;
            this.fileName = Path.GetFileName(path);
            this.pathDir = Path.GetDirectoryName(path);
            // Grandparent of path: for C:\a\b\t.txt, fileName is t.txt, pathDir is C:\a\b and
            // directory is C:\a, so a rename of C:\a\b itself happens inside the watched tree.
            this.directory = Path.GetDirectoryName(this.pathDir);
        }

        public void Start()
        {
            lock (syncRoot)
            {
                // Stopping first makes repeated Start calls replace the watchers instead of
                // leaving the earlier pair running.
                this.Stop();

                try
                {
                    fileWatcher = new FileSystemWatcher(directory, fileName);
                    // Unfiltered and recursive, this watcher only has Renamed wired, catching
                    // folder renames that the file-name filter on the other watcher would skip.
                    directoryWatcher = new FileSystemWatcher(directory);

                    directoryWatcher.IncludeSubdirectories = true;
                    fileWatcher.Renamed += this.WatcherRenamed;
                    fileWatcher.Created += this.Watcher;
                    fileWatcher.Deleted += this.Watcher;
                    fileWatcher.Changed += this.Watcher;
                    directoryWatcher.Renamed += this.WatcherRenamed;
                    fileWatcher.IncludeSubdirectories = true;
                    fileWatcher.EnableRaisingEvents = true;
                    directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    // Failures such as a missing directory are only logged, and Changed then stays
                    // silent.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (syncRoot)
            {
                if (this.fileWatcher != null)
                {
                    this.fileWatcher.EnableRaisingEvents = false;

                    this.fileWatcher.Renamed -= this.WatcherRenamed;
                    this.fileWatcher.Created -= this.Watcher;
                    this.fileWatcher.Deleted -= this.Watcher;
                    this.fileWatcher.Changed -= this.Watcher;

                    this.fileWatcher.Dispose();
                    this.fileWatcher = null;
                }

                if (this.directoryWatcher != null)
                {
                    this.directoryWatcher.EnableRaisingEvents = false;
                    this.directoryWatcher.Renamed -= this.WatcherRenamed;

                    this.directoryWatcher.Dispose();
                    this.directoryWatcher = null;
                }
            }
        }

        private void Watcher(object o, FileSystemEventArgs e)
        {
            lock (syncRoot)
            {
                if (this.fileWatcher != null)
                {
                    // The filter matches t.txt in any subfolder, so only the exact path, compared
                    // case-insensitively, counts.
                    if (string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.Execute();
                    }
                }
            }
        }

        private void WatcherRenamed(object o, RenamedEventArgs e)
        {
            // Fires when the folder is renamed away or back while the file exists inside, or when
            // the file itself is renamed away or another file is renamed onto it.
            if ((string.Compare(e.OldFullPath, pathDir, StringComparison.OrdinalIgnoreCase) == 0
                    && File.Exists(Path.Combine(e.FullPath, fileName)))
                || (string.Compare(e.FullPath, pathDir, StringComparison.OrdinalIgnoreCase) == 0
                    && File.Exists(Path.Combine(e.FullPath, fileName)))
                || string.Compare(e.OldFullPath, path, StringComparison.OrdinalIgnoreCase) ==0
                || string.Compare(e.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.Execute();
            }
        }

        private void Execute()
        {
            this.Changed(this, EventArgs.Empty);
        }
    }
}
